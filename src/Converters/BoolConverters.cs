/*
 * Static Avalonia binding converters that negate a boolean or report whether a bound value is
 * null.
 */
using Avalonia.Data.Converters;

namespace Cynovik.RemoteManager.Converters;

public static class BoolConverters
{
    public static readonly IValueConverter Not =
        new FuncValueConverter<bool, bool>(b => !b);

    /// <summary>
    /// Accepts any object type, so one instance serves every binding.
    /// </summary>
    public static readonly IValueConverter IsNull =
        new FuncValueConverter<object?, bool>(o => o is null);

    public static readonly IValueConverter IsNotNull =
        new FuncValueConverter<object?, bool>(o => o is not null);
}
