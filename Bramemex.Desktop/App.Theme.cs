/*
 * Starts the desktop app and owns its look: the light and dark brush palettes, the shared icon
 * geometries and the theme switch. Start-up builds AppServices, applies the theme from its
 * settings, creates the shell and its window, and then starts the shell without waiting for it.
 * AddPaletteResources fills any resource dictionary with both palettes and the icons, and it also
 * builds the private Palette that ThemeBrush reads. ThemeBrush takes a short key or a brush name
 * without its "Brush" suffix: ThemeBrush(Dark, "Brand") maps Brand to Accent and reads AccentBrush
 * from the dark set, while "Success" is not an alias and reads SuccessBrush directly. Only Light
 * and Dark have dictionaries, so ThemeVariant.Default or an unknown key gives no brush.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Bramemex.Desktop.Services;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;

namespace Bramemex.Desktop
{
    public partial class App : Application
    {
        /// <summary>Creates the services, the shell and its window, then starts it.</summary>
        public override void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime gets services and a window; under any other
            // lifetime this method only makes the base call.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The program ends with its main window, even while the customer screen is open.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Services come first because both the theme setting and the shell view model read
                // from them.
                var services = new AppServices();
                // The theme is set before the window exists, so the window is drawn in the chosen
                // variant from the start.
                ApplyTheme(services.Settings.Theme);
                var shell = new MainWindowViewModel(services);
                // The shell view model is the window's DataContext, so bindings in MainWindow
                // resolve against it.
                desktop.MainWindow = new MainWindow { DataContext = shell };
                // Power may be null; then exit runs no power step.
                desktop.Exit += (_, _) => services.Power?.CleanExit();
                // StartAsync is started and not awaited, so framework start-up carries on at once;
                // any exception it throws stays in the discarded task and does not reach this
                // method.
                _ = shell.StartAsync();
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>"light", "dark", or anything else to follow the system.</summary>
        public static void ApplyTheme(string theme)
        {
            // Current is null until an Application exists, so an early call is ignored rather than
            // throwing.
            if (Current is null) return;
            // Matching is exact and case-sensitive, so "Dark" or " dark" falls to Default and
            // follows the system.
            Current.RequestedThemeVariant = theme switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        }

        /// <summary>
        /// A private copy built by the same AddPaletteResources, so it has exactly the keys and
        /// colours that method writes. It is built once, when App's static fields are initialised.
        /// </summary>
        private static readonly ResourceDictionary Palette = CreatePalette();

        private static ResourceDictionary CreatePalette()
        {
            // This dictionary has no parent and is not merged into the app's resources here;
            // ThemeBrush is its only reader in this code.
            var palette = new ResourceDictionary();
            AddPaletteResources(palette);
            return palette;
        }

        /// <summary>The short keys the styles use, against the palette's brush names below.</summary>
        private static readonly Dictionary<string, string> PaletteNames = new()
        {
            ["Bg"] = "AppBackground", ["SurfaceAlt"] = "SurfaceMuted", ["SurfaceHover"] = "BorderSubtle",
            ["Line"] = "Border", ["LineStrong"] = "BorderStrong", ["Text"] = "TextPrimary",
            ["Muted"] = "TextSecondary", ["Subtle"] = "TextTertiary", ["Brand"] = "Accent",
            ["BrandHover"] = "AccentHover", ["BrandPressed"] = "AccentPressed", ["BrandSoft"] = "AccentSoft",
            ["BrandText"] = "AccentText", ["OnBrand"] = "OnAccent", ["Scrim"] = "Overlay",
        };

        /// <summary>One brush of the light or dark palette, by its short key.</summary>
        public static IBrush ThemeBrush(ThemeVariant variant, string key) =>
            (IBrush)((ResourceDictionary)Palette.ThemeDictionaries[variant])[PaletteNames.GetValueOrDefault(key, key) + "Brush"]!;

        /// <summary>
        /// Writes into whatever dictionary it is given. Indexer writes replace existing entries, so
        /// calling it twice on one dictionary leaves one set of brushes and icons, not duplicates.
        /// </summary>
        internal static void AddPaletteResources(IResourceDictionary resources)
        {
            // Colours are packed as 0xAARRGGBB, so the leading FF byte makes a brush fully opaque,
            // e.g. 0xFFF6F7F9 is opaque with red F6, green F7 and blue F9.
            var light = new ResourceDictionary
            {
                ["AppBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF6F7F9)),
                ["SurfaceBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
                ["SurfaceMutedBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF2F4F7)),
                ["BorderSubtleBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFEAECF0)),
                ["BorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFE4E7EC)),
                ["BorderStrongBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFD0D5DD)),
                ["TextPrimaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF101828)),
                ["TextSecondaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF667085)),
                ["TextTertiaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF98A2B3)),
                ["AccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF2600C)),
                ["AccentHoverBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFDC5409)),
                ["AccentPressedBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFC2470A)),
                ["AccentSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFFF1E8)),
                ["AccentTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFC2470A)),
                ["OnAccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
                ["SuccessBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF079455)),
                ["SuccessSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFECFDF3)),
                ["DangerBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFD92D20)),
                ["DangerSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFEF3F2)),
                ["WarningBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFB54708)),
                ["WarningSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFAEB)),
                ["InfoBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF1570EF)),
                ["InfoSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFEFF8FF)),
                ["PurpleBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF6938EF)),
                ["PurpleSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF4F3FF)),
                ["OverlayBrush"] = new SolidColorBrush(Color.FromUInt32(0x66101828)),
            };

            // Dark values mirror the light keys one for one; the text tiers swap, so the light
            // secondary colour becomes dark tertiary and the reverse.
            var dark = new ResourceDictionary
            {
                ["AppBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF0E1014)),
                ["SurfaceBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF171A20)),
                ["SurfaceMutedBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF1F232B)),
                ["BorderSubtleBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF272C36)),
                ["BorderBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2A2F39)),
                ["BorderStrongBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF3A404C)),
                ["TextPrimaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF2F4F7)),
                ["TextSecondaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF98A2B3)),
                ["TextTertiaryBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF667085)),
                ["AccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFF7329)),
                ["AccentHoverBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFF8645)),
                ["AccentPressedBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF2600C)),
                ["AccentSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2C1A10)),
                ["AccentTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFF9A5C)),
                ["OnAccentBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
                ["SuccessBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF47CD89)),
                ["SuccessSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF0D2A1D)),
                ["DangerBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF97066)),
                ["DangerSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2E1513)),
                ["WarningBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFFDB022)),
                ["WarningSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2B2210)),
                ["InfoBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF53B1FD)),
                ["InfoSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF0F2236)),
                ["PurpleBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFA48AFB)),
                ["PurpleSoftBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF211A3A)),
                ["OverlayBrush"] = new SolidColorBrush(Color.FromUInt32(0x99000000)),
            };

            // Both palettes define the same set of keys, so a brush looked up by key resolves
            // under either theme; a key added to only one dictionary will not be found under the
            // other theme.
            resources.ThemeDictionaries[ThemeVariant.Light] = light;
            // Brush objects are made fresh on every call, so each dictionary filled by this method
            // has its own instances.
            resources.ThemeDictionaries[ThemeVariant.Dark] = dark;

            // Icons are stored once at the top level rather than per theme, so the same geometry
            // is shared by both palettes and any colour comes from the brush that draws it.
            resources["IconCart"] = StreamGeometry.Parse("M2 3h2.2l2.4 11.2a2 2 0 0 0 2 1.6h9.3a2 2 0 0 0 1.9-1.5L21.5 7H5.3 M9 21a1 1 0 1 0 0-2 1 1 0 0 0 0 2z M18 21a1 1 0 1 0 0-2 1 1 0 0 0 0 2z");
            // In "M7 2v20" the lowercase v goes 20 units down from y 2, while the uppercase "V2"
            // before it goes to y 2 wherever the pen is.
            resources["IconRestaurant"] = StreamGeometry.Parse("M3 2v7a2 2 0 0 0 2 2h4a2 2 0 0 0 2-2V2 M7 2v20 M21 15V2a5 5 0 0 0-5 5v6a2 2 0 0 0 2 2h3z M21 15v7");
            resources["IconReceipt"] = StreamGeometry.Parse("M4 2v20l2-1 2 1 2-1 2 1 2-1 2 1 2-1 2 1V2l-2 1-2-1-2 1-2-1-2 1-2-1-2 1z M16 8h-6a2 2 0 1 0 0 4h4a2 2 0 1 1 0 4H8 M12 17.5v-11");
            resources["IconWallet"] = StreamGeometry.Parse("M19 7V4a1 1 0 0 0-1-1H5a2 2 0 0 0 0 4h15a1 1 0 0 1 1 1v4h-3a2 2 0 0 0 0 4h3a1 1 0 0 0 1-1v-2a1 1 0 0 0-1-1 M3 5v14a2 2 0 0 0 2 2h15a1 1 0 0 0 1-1v-4");
            // Path data uses SVG-style commands, and each "M" starts a separate subpath, so the
            // separate strokes of one icon stay disconnected.
            resources["IconSliders"] = StreamGeometry.Parse("M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M1 14h6 M9 8h6 M17 16h6");
            // A single arc cannot end where it starts, so a circle is drawn as two half arcs; "a8
            // 8 0 1 0 0-16" and "8 8 0 0 0 0 16" each span 16 units, the diameter.
            resources["IconSearch"] = StreamGeometry.Parse("M11 19a8 8 0 1 0 0-16 8 8 0 0 0 0 16z M21 21l-4.3-4.3");
            resources["IconLogout"] = StreamGeometry.Parse("M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9");
            resources["IconCloud"] = StreamGeometry.Parse("M17.5 19H9a7 7 0 1 1 6.7-9h1.8a4.5 4.5 0 1 1 0 9z");
            resources["IconCloudOff"] = StreamGeometry.Parse("M2 2l20 20 M5.8 5.8A7 7 0 0 0 9 19h8.5a4.5 4.5 0 0 0 1.3-.2 M21.5 16.1A4.5 4.5 0 0 0 17.5 10h-1.8A7 7 0 0 0 10 5.1");
            // StreamGeometry.Parse runs while the resources are built, so malformed path text
            // throws at start-up, not when an icon is first drawn.
            resources["IconDownload"] = StreamGeometry.Parse("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3");
            resources["IconRefresh"] = StreamGeometry.Parse("M21 12a9 9 0 0 0-9-9 9.75 9.75 0 0 0-6.7 2.7L3 8 M3 3v5h5 M3 12a9 9 0 0 0 9 9 9.75 9.75 0 0 0 6.7-2.7L21 16 M16 16h5v5");
            // h14 and v14 are relative horizontal and vertical lines, so both strokes are 14 units
            // long and cross at (12,12); the minus below is the same horizontal stroke alone.
            resources["IconPlus"] = StreamGeometry.Parse("M5 12h14 M12 5v14");
            resources["IconMinus"] = StreamGeometry.Parse("M5 12h14");
            resources["IconClose"] = StreamGeometry.Parse("M18 6L6 18 M6 6l12 12");
            // The seven arc numbers are radius x, radius y, rotation, large-arc flag, sweep flag
            // and end point; "a2 2 0 0 1-2 2" is a quarter circle of radius 2 ending 2 left and 2
            // down.
            resources["IconTrash"] = StreamGeometry.Parse("M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2");
            resources["IconExternalLink"] = StreamGeometry.Parse("M15 3h6v6 M10 14L21 3 M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6");
            resources["IconPrinter"] = StreamGeometry.Parse("M6 9V2h12v7 M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2 M6 14h12v8H6z");
            // These icons are open strokes on a 24-unit grid, so they only show when drawn with
            // a stroke brush rather than a fill.
            resources["IconCheck"] = StreamGeometry.Parse("M20 6L9 17l-5-5");
            resources["IconSparkle"] = StreamGeometry.Parse("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z");
            resources["IconSun"] = StreamGeometry.Parse("M12 17a5 5 0 1 0 0-10 5 5 0 0 0 0 10z M12 1v2 M12 21v2 M4.2 4.2l1.4 1.4 M18.4 18.4l1.4 1.4 M1 12h2 M21 12h2 M4.2 19.8l1.4-1.4 M18.4 5.6l1.4-1.4");
            resources["IconPackage"] = StreamGeometry.Parse("M21 8a2 2 0 0 0-1-1.7l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.7l7 4a2 2 0 0 0 2 0l7-4a2 2 0 0 0 1-1.7z M3.3 7L12 12l8.7-5 M12 22V12");
            resources["IconWarehouse"] = StreamGeometry.Parse("M22 8.35V20a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V8.35A2 2 0 0 1 3.26 6.5l8-3.2a2 2 0 0 1 1.48 0l8 3.2A2 2 0 0 1 22 8.35z M6 18h12 M6 14h12 M6 10h12");
            resources["IconUsers"] = StreamGeometry.Parse("M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M22 21v-2a4 4 0 0 0-3-3.9 M16 3.1a4 4 0 0 1 0 7.8");
            resources["IconTruck"] = StreamGeometry.Parse("M14 18V6a2 2 0 0 0-2-2H4a2 2 0 0 0-2 2v11a1 1 0 0 0 1 1h2 M15 18H9 M19 18h2a1 1 0 0 0 1-1v-3.6a1 1 0 0 0-.2-.6l-3.5-4.4A1 1 0 0 0 17.5 8H14 M7 20a2 2 0 1 0 0-4 2 2 0 0 0 0 4z M17 20a2 2 0 1 0 0-4 2 2 0 0 0 0 4z");
            resources["IconWalletAlt"] = StreamGeometry.Parse("M21 12V7H5a2 2 0 0 1 0-4h14v4 M3 5v14a2 2 0 0 0 2 2h16v-5 M18 12a2 2 0 0 0 0 4h4v-4z");
            resources["IconChart"] = StreamGeometry.Parse("M3 3v16a2 2 0 0 0 2 2h16 M18 17V9 M13 17V5 M8 17v-3");
            // The s command draws a smooth cubic curve whose first control point mirrors the
            // previous curve's last one; straight after a move there is no previous curve, so that
            // first control point is the current point.
            resources["IconShieldCheck"] = StreamGeometry.Parse("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z M9 12l2 2 4-4");
            resources["IconBank"] = StreamGeometry.Parse("M3 21h18 M3 10h18 M5 6l7-3 7 3 M4 10v11 M20 10v11 M8 14v3 M12 14v3 M16 14v3");
            resources["IconBriefcase"] = StreamGeometry.Parse("M4 7h16a1 1 0 0 1 1 1v11a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V8a1 1 0 0 1 1-1z M9 7V5a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2 M3 13h18");
            // Each "a3 3 0 0 0 6 0" is a half circle of radius 3, because its 6-unit chord equals
            // the diameter; three in a row make a scalloped edge.
            resources["IconStore"] = StreamGeometry.Parse("M3 9l1.5-5h15L21 9 M3 9v11a1 1 0 0 0 1 1h16a1 1 0 0 0 1-1V9 M3 9a3 3 0 0 0 6 0 3 3 0 0 0 6 0 3 3 0 0 0 6 0 M9 21v-6h6v6");
            // The logo geometry that follows uses coordinates in the hundreds, so it is not sized
            // for Icon's fixed 1/24 scale the way these 24-unit icons are.
            resources["IconShoppingBag"] = StreamGeometry.Parse("M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0");
            // The leading "F0" selects the even-odd fill rule, so the inner closed shape cuts a
            // hole through the outer outline instead of filling it.
            resources["LogoGeometry"] = StreamGeometry.Parse("F0 M0 3Q0 0 3 0L168 0C278 0 352 65 352 165C352 187 350 205 346 221L358 224C438 227 508 295 508 387C508 487 438 550 338 550L173 550Q153 550 153 530L153 450Q153 446 157 446L318 446C368 446 404 423 404 387C404 353 373 327 318 327L118 326L108 325C58 323 18 295 0 245Z M128 98L230 98C246 98 256 135 256 165C256 195 248 229 230 229L126 229C108 229 99 195 99 165C99 135 110 98 128 98Z M0 446L116 446Q126 446 126 458L126 546Q126 550 122 550L16 550Q0 550 0 534Z");
        }
    }
}
