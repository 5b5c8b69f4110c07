using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Cynovik.RemoteManager.Converters;

/// <summary>
/// Non-blank text passes through unchanged, including any surrounding whitespace.
/// </summary>
public static class DisplayConverters
{
    /// <summary>Converts a null, empty or whitespace string to an em-dash for display.</summary>
    public static readonly IValueConverter EmptyAsDash =
        new FuncValueConverter<string?, string>(
            value => string.IsNullOrWhiteSpace(value) ? "—" : value!);
}
