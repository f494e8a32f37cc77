/*
 * Applies one of two color palettes to the application's resource dictionary and remembers the
 * chosen mode in a text file under roaming application data. Initialize reads the saved mode at
 * startup without rewriting it. Apply records the mode, resolves System to Light or Dark through
 * the per-user Windows setting, and replaces each palette brush by key. Current holds the
 * requested mode, which stays System even while a dark or light palette is shown.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace CertVault.Ui.Services;

/// <summary>
/// System tells Apply to follow the Windows app theme setting instead of using a fixed palette.
/// </summary>
public enum ThemeMode
{
    Light,
    Dark,
    System
}

/// <summary>
/// Lets the UI switch between Light, Dark, and System themes.
/// Controls bound to the named brushes get updated at runtime.
/// </summary>
public static class ThemeService
{
    private static readonly string SettingsDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVel");
    private static readonly string SettingsFile = Path.Combine(SettingsDir, "theme.txt");

    public static ThemeMode Current { get; private set; } = ThemeMode.System;

    public static void Initialize()
    {
        try
        {
            // Persist is false so startup never rewrites the saved file; a missing file, text that
            // does not parse, or a read error all fall back to System.
            if (File.Exists(SettingsFile) && Enum.TryParse<ThemeMode>(File.ReadAllText(SettingsFile), out var saved))
            {
                Apply(saved, persist: false);
            }
            else
            {
                Apply(ThemeMode.System, persist: false);
            }
        }
        catch
        {
            Apply(ThemeMode.System, persist: false);
        }
    }

    public static void Apply(ThemeMode mode, bool persist = true)
    {
        // Set before the Application check, so Current changes even with no running Application;
        // that early return also skips saving.
        Current = mode;

        if (Application.Current is not { } app)
        {
            return;
        }

        // Only a resolved Dark picks the dark palette; Light and any other value get the light
        // one.
        var resolved = mode == ThemeMode.System ? DetectSystemTheme() : mode;
        var palette = resolved == ThemeMode.Dark ? DarkPalette : LightPalette;
        foreach (var (key, hex) in palette)
        {
            // Each key gets a new brush object, so elements using DynamicResource pick it up,
            // while StaticResource lookups keep the brush they first resolved.
            SetBrush(app, key, (Color)ColorConverter.ConvertFromString(hex));
        }

        // The requested mode is saved, not the resolved one, so System keeps following Windows at
        // the next start.
        if (persist)
        {
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(SettingsFile, mode.ToString());
        }
    }

    /// <summary>
    /// Reads the per-user AppsUseLightTheme value: 0 gives Dark and 1 gives Light, and a missing
    /// key, a non-integer value or a registry error also gives Light.
    /// </summary>
    private static ThemeMode DetectSystemTheme()
    {
        try
        {
            using var personalizeKey = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var useLight = personalizeKey?.GetValue("AppsUseLightTheme") is int v ? v : 1;
            return useLight == 0 ? ThemeMode.Dark : ThemeMode.Light;
        }
        catch
        {
            return ThemeMode.Light;
        }
    }

    /// <summary>
    /// Replaces the entry at application level; a resource with the same key defined closer to an
    /// element still takes precedence there.
    /// </summary>
    private static void SetBrush(Application app, string key, Color color)
    {
        app.Resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Hex strings are #RRGGBB, or #AARRGGBB with alpha first.
    /// </summary>
    private static readonly (string Key, string Hex)[] LightPalette =
    [
        ("AccentBrush", "#0F6CBD"),
        ("PrimaryTextBrush", "#1B1F29"),
        ("SecondaryTextBrush", "#5B6577"),
        ("ContentBackgroundBrush", "#F3F5F9"),
        ("NavigationBackgroundBrush", "#FFFFFF"),
        ("TopBarBackgroundBrush", "#FFFFFF"),
        ("StatusBarBackgroundBrush", "#FFFFFF"),
        ("CardBackgroundBrush", "#FFFFFF"),
        ("CardBorderBrush", "#E4E8EF"),
        ("ButtonBackgroundBrush", "#FFFFFF"),
        ("ButtonBorderBrush", "#D5DBE5"),
        ("SecondaryButtonBackgroundBrush", "#FFFFFF"),
        ("SecondaryButtonBorderBrush", "#CBD3DF"),
        ("NavItemHoverBrush", "#F0F4FA"),
        ("NavItemSelectedBrush", "#E3EEFB"),
        ("InputBackgroundBrush", "#FFFFFF"),
        ("InputBorderBrush", "#CBD3DF"),
        ("InputHoverBorderBrush", "#9AA7BA"),
        ("SurfaceAltBrush", "#F6F8FC"),
        ("SurfaceAltBorderBrush", "#E1E7F0"),
        ("GridHeaderBackgroundBrush", "#F3F5F9"),
        ("GridRowAltBrush", "#FAFBFD"),
        ("ProgressTrackBrush", "#E4E8EF"),
        ("HoverOverlayBrush", "#14000000"),
        ("PressOverlayBrush", "#26000000"),
        ("WarningBannerBackgroundBrush", "#FFF6E0"),
        ("WarningBannerBorderBrush", "#F0D58C"),
        ("ChipNeutralBackgroundBrush", "#EEF2F8"),
        ("ChipNeutralBorderBrush", "#D9E0EC"),
        ("ChipInfoBackgroundBrush", "#E6F0FF"),
        ("ChipInfoBorderBrush", "#BDD3FF"),
        ("ChipSuccessBackgroundBrush", "#E5F6E9"),
        ("ChipSuccessBorderBrush", "#BEE5C5"),
        ("ChipWarningBackgroundBrush", "#FFF4DF"),
        ("ChipWarningBorderBrush", "#F3D9A8"),
        ("ChipErrorBackgroundBrush", "#FDEBEC"),
        ("ChipErrorBorderBrush", "#F2C6C6")
    ];

    /// <summary>
    /// Lists the same keys in the same order as LightPalette, so each switch replaces every brush;
    /// a key present in only one palette would keep the other theme's color after switching.
    /// </summary>
    private static readonly (string Key, string Hex)[] DarkPalette =
    [
        ("AccentBrush", "#4DA3FF"),
        ("PrimaryTextBrush", "#E8EBF1"),
        ("SecondaryTextBrush", "#9AA3B2"),
        ("ContentBackgroundBrush", "#14171C"),
        ("NavigationBackgroundBrush", "#1A1D23"),
        ("TopBarBackgroundBrush", "#1A1D23"),
        ("StatusBarBackgroundBrush", "#1A1D23"),
        ("CardBackgroundBrush", "#21252C"),
        ("CardBorderBrush", "#2F3540"),
        ("ButtonBackgroundBrush", "#2A2F38"),
        ("ButtonBorderBrush", "#3A414D"),
        ("SecondaryButtonBackgroundBrush", "#2A2F38"),
        ("SecondaryButtonBorderBrush", "#434B58"),
        ("NavItemHoverBrush", "#262B33"),
        ("NavItemSelectedBrush", "#223B57"),
        ("InputBackgroundBrush", "#1A1D23"),
        ("InputBorderBrush", "#3A414D"),
        ("InputHoverBorderBrush", "#5A6474"),
        ("SurfaceAltBrush", "#1C2027"),
        ("SurfaceAltBorderBrush", "#2F3540"),
        ("GridHeaderBackgroundBrush", "#1C2027"),
        ("GridRowAltBrush", "#1D2026"),
        ("ProgressTrackBrush", "#323945"),
        ("HoverOverlayBrush", "#1AFFFFFF"),
        ("PressOverlayBrush", "#2EFFFFFF"),
        ("WarningBannerBackgroundBrush", "#3A2E14"),
        ("WarningBannerBorderBrush", "#6B5420"),
        ("ChipNeutralBackgroundBrush", "#2A2F38"),
        ("ChipNeutralBorderBrush", "#3A414D"),
        ("ChipInfoBackgroundBrush", "#1E3652"),
        ("ChipInfoBorderBrush", "#2F5784"),
        ("ChipSuccessBackgroundBrush", "#17341F"),
        ("ChipSuccessBorderBrush", "#25562F"),
        ("ChipWarningBackgroundBrush", "#3A2E14"),
        ("ChipWarningBorderBrush", "#6B5420"),
        ("ChipErrorBackgroundBrush", "#3D1C1F"),
        ("ChipErrorBorderBrush", "#6E2E33")
    ];
}
