/*
 * Converts between theme variant strings, which combine a theme family with a light or dark mode,
 * and their separate family and mode parts. NormalizeName turns free text into one of the known
 * variant constants, ThemeName and ColorMode split a normalised variant, and Variant rebuilds one
 * from a family and a mode. For any input v, Variant(ThemeName(v), ColorMode(v)) returns
 * NormalizeName(v), so the split and rebuild paths agree.
 */
namespace Cynovik.RemoteManager.Models;

public static class AppThemeNames
{
    public const string CynovikName = "Cynovik";
    public const string LightMode = "Light";
    public const string DarkMode = "Dark";
    public const string CynovikLight = "Cynovik (Light)";
    public const string CynovikDark = "Cynovik (Dark)";

    /// <summary>
    /// For these three families the bare name is itself a variant: White / Blue is the light one,
    /// while Amoebic and High Contrast are the dark ones.
    /// </summary>
    public const string WhiteBlueName = "White / Blue";
    public const string AmoebicName = "Amoebic";
    public const string HighContrastName = "High Contrast";

    public const string WhiteBlueDark = "White / Blue (Dark)";
    public const string AmoebicLight = "Amoebic (Light)";
    public const string HighContrastLight = "High Contrast (Light)";

    /// <summary>
    /// For these four families, as for Cynovik, the bare name is only a family name, and
    /// NormalizeName maps it to the dark variant.
    /// </summary>
    public const string GruvboxName = "Gruvbox";
    public const string GruvboxLight = "Gruvbox (Light)";
    public const string GruvboxDark = "Gruvbox (Dark)";
    public const string TokyoNightName = "Tokyo Night";
    public const string TokyoNightLight = "Tokyo Night (Light)";
    public const string TokyoNightDark = "Tokyo Night (Dark)";
    public const string CatppuccinName = "Catppuccin";
    public const string CatppuccinLight = "Catppuccin (Light)";
    public const string CatppuccinDark = "Catppuccin (Dark)";
    public const string SolarizedName = "Solarized";
    public const string SolarizedLight = "Solarized (Light)";
    public const string SolarizedDark = "Solarized (Dark)";

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, unknown names, "dark" and "cynovik (dark)"
    /// all become Cynovik (Dark). Example: " GRUVBOX " becomes "Gruvbox (Dark)" and bare "Light"
    /// becomes "Cynovik (Light)".
    /// </summary>
    public static string NormalizeName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "light" or "cynovik (light)" => CynovikLight,
        "white / blue" => WhiteBlueName,
        "white / blue (dark)" => WhiteBlueDark,
        "amoebic" => AmoebicName,
        "amoebic (light)" => AmoebicLight,
        "high contrast" => HighContrastName,
        "high contrast (light)" => HighContrastLight,
        "gruvbox (light)" => GruvboxLight,
        "gruvbox" or "gruvbox (dark)" => GruvboxDark,
        "tokyo night (light)" => TokyoNightLight,
        "tokyo night" or "tokyo night (dark)" => TokyoNightDark,
        "catppuccin (light)" => CatppuccinLight,
        "catppuccin" or "catppuccin (dark)" => CatppuccinDark,
        "solarized (light)" => SolarizedLight,
        "solarized" or "solarized (dark)" => SolarizedDark,
        _ => CynovikDark
    };

    /// <summary>
    /// Normalises first, so case and spacing don't matter: ThemeName("tokyo night (light)") gives
    /// "Tokyo Night", and an unknown string gives "Cynovik".
    /// </summary>
    public static string ThemeName(string? variant) =>
        NormalizeName(variant) switch
        {
            WhiteBlueName or WhiteBlueDark => WhiteBlueName,
            AmoebicName or AmoebicLight => AmoebicName,
            HighContrastName or HighContrastLight => HighContrastName,
            GruvboxLight or GruvboxDark => GruvboxName,
            TokyoNightLight or TokyoNightDark => TokyoNightName,
            CatppuccinLight or CatppuccinDark => CatppuccinName,
            SolarizedLight or SolarizedDark => SolarizedName,
            _ => CynovikName
        };

    /// <summary>
    /// Light is returned only for the variants listed here, which include the bare White / Blue;
    /// for example ColorMode("Amoebic") is Dark and ColorMode("white / blue") is Light.
    /// </summary>
    public static string ColorMode(string? variant) =>
        NormalizeName(variant) switch
        {
            CynovikLight or AmoebicLight or GruvboxLight or WhiteBlueName
                or HighContrastLight or TokyoNightLight or CatppuccinLight or SolarizedLight => LightMode,
            _ => DarkMode
        };

    /// <summary>
    /// The theme is matched exactly without normalising, and an unknown theme falls back to
    /// Cynovik. Only the exact string "Light" selects light; null or any other mode gives dark.
    /// </summary>
    public static string Variant(string? theme, string? mode)
    {
        // Example: Variant("Amoebic", "Light") gives "Amoebic (Light)", but Variant("amoebic",
        // "Light") gives "Cynovik (Light)" because the lower-case theme matches no case.
        var light = mode == LightMode;
        return theme switch
        {
            WhiteBlueName => light ? WhiteBlueName : WhiteBlueDark,
            AmoebicName => light ? AmoebicLight : AmoebicName,
            HighContrastName => light ? HighContrastLight : HighContrastName,
            GruvboxName => light ? GruvboxLight : GruvboxDark,
            TokyoNightName => light ? TokyoNightLight : TokyoNightDark,
            CatppuccinName => light ? CatppuccinLight : CatppuccinDark,
            SolarizedName => light ? SolarizedLight : SolarizedDark,
            _ => light ? CynovikLight : CynovikDark
        };
    }
}
