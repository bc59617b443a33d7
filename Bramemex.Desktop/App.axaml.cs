/*
 * Builds the application's whole look in code during Initialize. It makes the app follow the
 * platform's light or dark setting, registers a view locator, and replaces the application
 * resources with per-variant color brushes, accent colors, corner radii and vector icon
 * geometries. It then adds the Fluent theme, followed by a long list of styles, most of them keyed
 * to style classes such as primary, card, rail or chips. Apart from Brushes.Transparent, the
 * styles hold no colors; they refer to brush keys through dynamic resources, so a light/dark
 * switch recolors everything without reapplying a style. Order matters throughout: when two
 * matching styles set the same property, Avalonia uses the one added later, so base rules come
 * before class and state rules.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Bramemex.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Runs once at application start-up, before any window exists. All resources and styles are
    /// created here, so every view can resolve its keys and classes from its first layout pass.
    /// Anything malformed, such as an unparsable path string, throws here rather than later.
    /// </summary>
    public override void Initialize()
    {
        // Default means no fixed variant is requested, so the app follows the platform theme. The
        // ThemeDictionaries below then resolve to their Light or Dark entries according to the
        // variant actually in effect.
        RequestedThemeVariant = ThemeVariant.Default;
        // Avalonia consults the application's data templates when a control's content is an object
        // that is not itself a control. Adding ViewLocator here lets it take part in that lookup
        // for every window.
        DataTemplates.Add(new ViewLocator());

        // Assigning Resources replaces the whole dictionary instead of merging into one. Under
        // ThemeDictionaries, the Light and Dark dictionaries hold the same 26 keys, each filled by
        // ThemeBrush for that variant and that key name. A key present in only one variant would
        // make every DynamicResource that uses it fail to resolve in the other variant. The plain
        // keys after ThemeDictionaries are shared by both variants: the accent colors, two corner
        // radii and the icon geometries.
        Resources = new ResourceDictionary
        {
            ThemeDictionaries =
            {
                [ThemeVariant.Light] = new ResourceDictionary
                {
                    ["Bg"] = ThemeBrush(ThemeVariant.Light, "Bg"),
                    ["Surface"] = ThemeBrush(ThemeVariant.Light, "Surface"),
                    ["SurfaceAlt"] = ThemeBrush(ThemeVariant.Light, "SurfaceAlt"),
                    ["SurfaceHover"] = ThemeBrush(ThemeVariant.Light, "SurfaceHover"),
                    ["Line"] = ThemeBrush(ThemeVariant.Light, "Line"),
                    ["LineStrong"] = ThemeBrush(ThemeVariant.Light, "LineStrong"),
                    ["Text"] = ThemeBrush(ThemeVariant.Light, "Text"),
                    ["Muted"] = ThemeBrush(ThemeVariant.Light, "Muted"),
                    ["Subtle"] = ThemeBrush(ThemeVariant.Light, "Subtle"),
                    ["Brand"] = ThemeBrush(ThemeVariant.Light, "Brand"),
                    ["BrandHover"] = ThemeBrush(ThemeVariant.Light, "BrandHover"),
                    ["BrandPressed"] = ThemeBrush(ThemeVariant.Light, "BrandPressed"),
                    ["BrandSoft"] = ThemeBrush(ThemeVariant.Light, "BrandSoft"),
                    ["BrandText"] = ThemeBrush(ThemeVariant.Light, "BrandText"),
                    ["OnBrand"] = ThemeBrush(ThemeVariant.Light, "OnBrand"),
                    ["Success"] = ThemeBrush(ThemeVariant.Light, "Success"),
                    ["SuccessSoft"] = ThemeBrush(ThemeVariant.Light, "SuccessSoft"),
                    ["Danger"] = ThemeBrush(ThemeVariant.Light, "Danger"),
                    ["DangerSoft"] = ThemeBrush(ThemeVariant.Light, "DangerSoft"),
                    ["Warning"] = ThemeBrush(ThemeVariant.Light, "Warning"),
                    ["WarningSoft"] = ThemeBrush(ThemeVariant.Light, "WarningSoft"),
                    ["Info"] = ThemeBrush(ThemeVariant.Light, "Info"),
                    ["InfoSoft"] = ThemeBrush(ThemeVariant.Light, "InfoSoft"),
                    ["Purple"] = ThemeBrush(ThemeVariant.Light, "Purple"),
                    ["PurpleSoft"] = ThemeBrush(ThemeVariant.Light, "PurpleSoft"),
                    ["Scrim"] = ThemeBrush(ThemeVariant.Light, "Scrim"),
                },
                [ThemeVariant.Dark] = new ResourceDictionary
                {
                    ["Bg"] = ThemeBrush(ThemeVariant.Dark, "Bg"),
                    ["Surface"] = ThemeBrush(ThemeVariant.Dark, "Surface"),
                    ["SurfaceAlt"] = ThemeBrush(ThemeVariant.Dark, "SurfaceAlt"),
                    ["SurfaceHover"] = ThemeBrush(ThemeVariant.Dark, "SurfaceHover"),
                    ["Line"] = ThemeBrush(ThemeVariant.Dark, "Line"),
                    ["LineStrong"] = ThemeBrush(ThemeVariant.Dark, "LineStrong"),
                    ["Text"] = ThemeBrush(ThemeVariant.Dark, "Text"),
                    ["Muted"] = ThemeBrush(ThemeVariant.Dark, "Muted"),
                    ["Subtle"] = ThemeBrush(ThemeVariant.Dark, "Subtle"),
                    ["Brand"] = ThemeBrush(ThemeVariant.Dark, "Brand"),
                    ["BrandHover"] = ThemeBrush(ThemeVariant.Dark, "BrandHover"),
                    ["BrandPressed"] = ThemeBrush(ThemeVariant.Dark, "BrandPressed"),
                    ["BrandSoft"] = ThemeBrush(ThemeVariant.Dark, "BrandSoft"),
                    ["BrandText"] = ThemeBrush(ThemeVariant.Dark, "BrandText"),
                    ["OnBrand"] = ThemeBrush(ThemeVariant.Dark, "OnBrand"),
                    ["Success"] = ThemeBrush(ThemeVariant.Dark, "Success"),
                    ["SuccessSoft"] = ThemeBrush(ThemeVariant.Dark, "SuccessSoft"),
                    ["Danger"] = ThemeBrush(ThemeVariant.Dark, "Danger"),
                    ["DangerSoft"] = ThemeBrush(ThemeVariant.Dark, "DangerSoft"),
                    ["Warning"] = ThemeBrush(ThemeVariant.Dark, "Warning"),
                    ["WarningSoft"] = ThemeBrush(ThemeVariant.Dark, "WarningSoft"),
                    ["Info"] = ThemeBrush(ThemeVariant.Dark, "Info"),
                    ["InfoSoft"] = ThemeBrush(ThemeVariant.Dark, "InfoSoft"),
                    ["Purple"] = ThemeBrush(ThemeVariant.Dark, "Purple"),
                    ["PurpleSoft"] = ThemeBrush(ThemeVariant.Dark, "PurpleSoft"),
                    ["Scrim"] = ThemeBrush(ThemeVariant.Dark, "Scrim"),
                },
            },

            ["SystemAccentColor"] = Avalonia.Media.Color.Parse("#FFF2600C"),
            ["SystemAccentColorDark1"] = Avalonia.Media.Color.Parse("#FFDC5409"),
            ["SystemAccentColorDark2"] = Avalonia.Media.Color.Parse("#FFC2470A"),
            ["SystemAccentColorDark3"] = Avalonia.Media.Color.Parse("#FF9A3412"),
            ["SystemAccentColorLight1"] = Avalonia.Media.Color.Parse("#FFFF7329"),
            ["SystemAccentColorLight2"] = Avalonia.Media.Color.Parse("#FFFF8645"),
            ["SystemAccentColorLight3"] = Avalonia.Media.Color.Parse("#FFFF9A5C"),

            ["ControlCornerRadius"] = new CornerRadius(10),
            ["OverlayCornerRadius"] = new CornerRadius(12),

            ["IconSell"] = StreamGeometry.Parse("M4 11 L13 2 L22 11 L13 20 L4 11 Z M8 8.5 A1.5 1.5 0 1 1 8 11.5 A1.5 1.5 0 0 1 8 8.5 Z"),
            ["IconTables"] = StreamGeometry.Parse("M3 3 L10 3 L10 12 L3 12 Z M14 3 L21 3 L21 16 L14 16 Z M3 16 L10 16 L10 21 L3 21 Z M14 19 L21 19 L21 21 L14 21 Z"),
            ["IconSales"] = StreamGeometry.Parse("M21 22H3V2a1 1 0 0 1 2 0V20h16a1 1 0 0 1 0 2ZM17 16a1 1 0 0 1-1-1V8a1 1 0 0 1 2 0v7a1 1 0 0 1-1 1Zm-5 0a1 1 0 0 1-1-1V5a1 1 0 0 1 2 0v10a1 1 0 0 1-1 1Z"),
            ["IconRegister"] = StreamGeometry.Parse("M6 18a2 2 0 1 1-2 2a2 2 0 0 1 2-2ZM17 18a2 2 0 1 1-2 2a2 2 0 0 1 2-2ZM19.1 6.7v2.6H21a1 1 0 0 1 0.97.76l1.5 6a1 1 0 0 1-1 1.24H5.5l2.25 4.26H21a1 1 0 0 1 0 2h-15a1 1 0 0 1-0.89-1.46l2.72-5.15L3.18 5h-2a1 1 0 1 1 0-2h3l0.98 1.86ZM16.6 10.7h-2v-2h2Zm-4.3 0h-2v-2h2Zm-4.3 0h-2v-2h2Z"),
            ["IconSettings"] = StreamGeometry.Parse("M12 9a3 3 0 1 1-3 3 3 3 0 0 1 3-3ZM11 3h2l0.39 1.84 1.04 0.6 1.82-0.4 1.32 1.32-0.4 1.82 0.6 1.04L22 10V12l-1.84 0.39-0.6 1.04 0.4 1.82-1.32 1.32-1.82-0.4-1.04 0.6L13 22H11l-0.39-1.84-1.04-0.6-1.82 0.4-1.32-1.32 0.4-1.82L6.6 13.82 4.76 13.44 3 12.04V11l1.84-0.39 0.6-1.04L4.36 7.47l1.32-1.32 1.82 0.4L8.54 5.85Z"),
            ["IconSearch"] = StreamGeometry.Parse("M11 4a7 7 0 1 0 4.38 12.45l4.29 4.29a1 1 0 0 0 1.42-1.42l-4.29-4.29A7 7 0 0 0 11 4Z"),
            ["IconLogout"] = StreamGeometry.Parse("M16 17l1.41-1.41L14.83 12 17.41 9.41 16 8l-4 4z M4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z"),
            ["IconCloud"] = StreamGeometry.Parse("M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z"),
            ["IconCloudOff"] = StreamGeometry.Parse("M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l10.94 10.94c1.33-1.08 2.25-2.67 2.5-4.52C22.94 10.23 21.52 9.04 19.35 10.04zM3 5.27L5.28 7.54C2.34 7.86 0 10.41 0 13.5 0 16.81 2.69 19.5 6 19.5h11.73l2 2L21 20.23 4.27 3.5 3 5.27zM6.4 9L13.01 15.61C10.48 16.59 7.57 16 5.5 13.94 3.44 11.87 3.41 10.41 6.4 9z"),
            ["IconDownload"] = StreamGeometry.Parse("M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z"),
            ["IconRefresh"] = StreamGeometry.Parse("M17.65 6.35A7.958 7.958 0 0 0 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08A5.99 5.99 0 0 1 12 18c-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z"),
            ["IconPlus"] = StreamGeometry.Parse("M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z"),
            ["IconMinus"] = StreamGeometry.Parse("M19 13H5v-2h14v2z"),
            ["IconClose"] = StreamGeometry.Parse("M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z"),
            ["IconTrash"] = StreamGeometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z"),
            ["IconExternal"] = StreamGeometry.Parse("M5 5h6v2H7v10h10v-4h2v6H5zM14 3h7v7h-2V6.41l-7.29 7.3-1.42-1.42L17.59 5H14z"),
            ["IconPrinter"] = StreamGeometry.Parse("M19 8H5V3h14zM5 11h14a2 2 0 0 1 2 2v7h-4v4H7v-4H3v-7a2 2 0 0 1 2-2zM16 17H8v5h8z"),
            ["IconCheck"] = StreamGeometry.Parse("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z"),

            ["IconSparkle"] = StreamGeometry.Parse("M12 2 L13.5 9.5 L22 12 L13.5 14.5 L12 22 L10.5 14.5 L2 12 L10.5 9.5 Z"),
            ["IconSun"] = StreamGeometry.Parse("M12 7a5 5 0 1 0 5 5A5 5 0 0 0 12 7Zm0-5a1 1 0 0 1 1 1v2a1 1 0 0 1-2 0V3a1 1 0 0 1 1-1Zm0 15a1 1 0 0 1 1 1v2a1 1 0 0 1-2 0v-2a1 1 0 0 1 1-1ZM5.64 5.64a1 1 0 0 1 0 1.41L4.22 8.46a1 1 0 0 1-1.41-1.41L4.22 5.64a1 1 0 0 1 1.42 0Zm12.73 12.73a1 1 0 0 1 0 1.41l-1.42 1.41a1 1 0 0 1-1.41-1.41l1.41-1.41a1 1 0 0 1 1.42 0ZM21 11h2a1 1 0 0 1 0 2h-2a1 1 0 0 1 0-2ZM3 11h2a1 1 0 0 1 0 2H3a1 1 0 0 1 0-2Zm15.95-5.66a1 1 0 0 1 1.41 1.41l-1.41 1.42a1 1 0 0 1-1.42-1.42l1.42-1.41ZM5.64 18.36a1 1 0 0 1 1.41 1.41L5.64 21.19a1 1 0 0 1-1.41-1.41Z"),
            ["IconBox"] = StreamGeometry.Parse("M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16Zm-9 3.85-5.5-3.15L12 11.55l5.5 3.15Z"),
            ["IconStock"] = StreamGeometry.Parse("M21 8v2H19v10a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1V10H3V8Zm-3-4H6v2h12Zm-9 6a1 1 0 0 1 1-1h4a1 1 0 0 1 0 2h-4a1 1 0 0 1-1-1Z"),
            ["IconUsers"] = StreamGeometry.Parse("M16 4a4 4 0 1 0 0 8a4 4 0 0 0 0-8Zm-7 6a3 3 0 1 0 0-6a3 3 0 0 0 0 6Zm0 2c-3.31 0-6 2.24-6 5v1a1 1 0 0 0 1 1h12a1 1 0 0 0 1-1v-1c0-2.76-2.69-5-6-5Zm7 5v-1c0-.86-.19-1.67-.54-2.37A5.993 5.993 0 0 1 24 18v1a1 1 0 0 1-1 1Z"),
            ["IconTruck"] = StreamGeometry.Parse("M20 8h-3V4H3a2 2 0 0 0-2 2v9h2a3 3 0 1 0 6 0h4a3 3 0 1 0 6 0h2v-5ZM6 18a1 1 0 1 1 1-1a1 1 0 0 1-1 1Zm9.5-2h-7a3 3 0 0 1-5.5 0H3V6h12v4h2l3 3v2h-2a3 3 0 0 1-5.5 0Z"),
            ["IconWallet"] = StreamGeometry.Parse("M21 7H6.83A3 3 0 0 0 3 8.17V17a2 2 0 0 0 2 2h16ZM5.25 17a1 1 0 0 1-.5-1.87l11.25-4.5h2l-11.25 4.5ZM17 12h-2l-1-2h2Zm2 0h-2l-.88-1.75H21Z"),
            ["IconChart"] = StreamGeometry.Parse("M4 3a1 1 0 0 1 1 1v14h14a1 1 0 0 1 0 2H4a2 2 0 0 1-2-2V4a1 1 0 0 1 1-1Zm5 12V9H13v6Zm4 0V6h3v9Zm4-8h2v8h-2Z"),
            ["IconShield"] = StreamGeometry.Parse("m12 2l7 4v5c0 5-3.5 9-7 10c-3.5-1-7-5-7-10V6Z"),
            ["IconBank"] = StreamGeometry.Parse("M12 2l8 4v3H4V6ZM6 11h2v6H6Zm5 0h2v6h-2ZM4 18h16v2H4Z"),
            ["IconBriefcase"] = StreamGeometry.Parse("M9 3h6a2 2 0 0 1 2 2v1h3a2 2 0 0 1 2 2v4H3V8a2 2 0 0 1 2-2h3V5a2 2 0 0 1 2-2Zm0 3h6V5H9Zm-6 8h18v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2Z"),
            ["IconStore"] = StreamGeometry.Parse("M3 7h18L19 4H5Zm1 2v10a1 1 0 0 0 1 1h5v-5h2v5h5a1 1 0 0 0 1-1V9Z"),
            ["IconTakeaway"] = StreamGeometry.Parse("M3 3h18v18H3Zm4 6h10l-1 8H8Zm5-4v2"),
            ["BramemexMark"] = StreamGeometry.Parse("M21 7L12 2 3 7v10l9 5 9-5V7zM12 4.15l6.5 3.62V14l-6.5 3.62L5.5 14V7.77L12 4.15z"),
        };

        // The Fluent theme is added before every custom style, so each later rule that sets the
        // same property on the same element replaces Fluent's value. Fluent also reads the
        // SystemAccentColor keys and the two corner-radius keys from the resources above, so its
        // own accent-colored parts and corners follow those values.
        Styles.Add(new FluentTheme());

        // Matches every TextBlock in the app and sets its Foreground directly. This is why each
        // class or container rule that recolors text has to appear later in this list and select
        // the TextBlock itself; setting Foreground on a parent is not enough.
        Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Text")) }
        });
        // The size classes set only size, weight and spacing, so they combine with the color
        // classes further down. For example, "h1 muted" gives 22-point semibold text in the Muted
        // brush, because the two rules set different properties.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("display"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 30.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.Bold),
                new Setter(TextBlock.LetterSpacingProperty, -0.5)
            }
        });
        // The negative letter spacing tightens large headings slightly. It is smaller here (-0.3)
        // than for display (-0.5), and the smaller h2 and h3 leave spacing at its default.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 22.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, -0.3)
            }
        });
        // Sets size and weight only; color still comes from the base TextBlock rule unless a color
        // class is added.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h2"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 17.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold)
            }
        });
        // At 14 points with semibold weight, this is the smallest heading step before the 13-point
        // label and 12-point caption sizes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h3"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold)
            }
        });
        // Sets only the color, so muted can sit beside any size class without fighting over
        // FontSize.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")) }
        });
        // Caption sets both size and color. With "caption danger", both rules set Foreground; the
        // danger rule is added later, so the text ends up in Danger while keeping the 12-point
        // size.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted"))
            }
        });
        // Overline combines a small size, extra letter spacing and the Subtle brush. Subtle is
        // otherwise used only as the hover border of text boxes.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("overline"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Subtle"))
            }
        });
        // The OpenType tnum feature gives every digit the same advance width. Amounts stacked in a
        // column then line up digit for digit, for example "1.10" above "8.88", as long as the
        // font supports the feature.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("money"))
        {
            Setters = { new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection
            {
                FontFeature.Parse("+tnum")
            }) }
        });
        // This rule targets TextBlock only. A Button with the danger class is matched by the
        // separate Button rules further down, and a pill Border by the pill-and-danger rule, so
        // the same class name means different things per control type.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("danger"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Danger")) }
        });
        // Success text uses the full Success brush. The lighter SuccessSoft brush is kept for
        // backgrounds such as pills.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("success"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Success")) }
        });
        // Uses BrandText rather than Brand for text. The soft button, the link toggle and selected
        // rail items use the same brush, so brand-colored text looks the same everywhere.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("brand"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandText")) }
        });

        // Card is the one Border class here with both a background and a one-unit Line outline.
        // The 16 radius and 20 padding make it the roundest and most padded of the container
        // classes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Line")),
                new Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(16)),
                new Setter(Border.PaddingProperty, new Avalonia.Thickness(20))
            }
        });
        // Panel has no border, only the SurfaceAlt fill, a 12 radius and tighter 14 padding, so it
        // can sit inside a card without doubling outlines.
        Styles.Add(new Style(x => x.OfType<Border>().Class("panel"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")),
                new Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(12)),
                new Setter(Border.PaddingProperty, new Avalonia.Thickness(14))
            }
        });
        // Only the height is fixed at 1. The width comes from the surrounding layout, so in a
        // vertical stack the line stretches across its container.
        Styles.Add(new Style(x => x.OfType<Border>().Class("divider"))
        {
            Setters =
            {
                new Setter(Border.HeightProperty, 1.0),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Line"))
            }
        });
        // A radius of 999 is far larger than half of any height this padding produces, so both
        // ends render as full half-circles. Thickness(10, 4) means 10 on the left and right and 4
        // on the top and bottom.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(999)),
                new Setter(Border.PaddingProperty, new Avalonia.Thickness(10, 4)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt"))
            }
        });
        // Both classes must be present: a Border with only brand gets nothing from this rule. It
        // overrides just the SurfaceAlt fill from the base pill rule, which comes earlier in the
        // list.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("brand"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrandSoft")) }
        });
        // Same pattern as the brand pill: only the fill changes. The text inside keeps its own
        // color unless it carries a TextBlock color class such as success.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("success"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuccessSoft")) }
        });
        // The danger pill fill; pair it with a danger TextBlock inside for matching text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("danger"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DangerSoft")) }
        });
        // The warning pill. No TextBlock warning class exists in this list, so text inside keeps
        // the default Text color.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Class("warning"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("WarningSoft")) }
        });
        // By default a notice uses the InfoSoft fill and a Line outline. The warning and danger
        // variants below change only the fill, so all three keep the same outline and shape.
        Styles.Add(new Style(x => x.OfType<Border>().Class("notice"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new Avalonia.CornerRadius(12)),
                new Setter(Border.PaddingProperty, new Avalonia.Thickness(14, 10)),
                new Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InfoSoft")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Line"))
            }
        });
        // Needs both notice and warning. The rule is added after the base notice rule, so its fill
        // replaces InfoSoft.
        Styles.Add(new Style(x => x.OfType<Border>().Class("notice").Class("warning"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("WarningSoft")) }
        });
        // Needs both notice and danger; like the warning variant, it changes only the fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("notice").Class("danger"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("DangerSoft")) }
        });

        // Gives every Icon a default 20 by 20 size. A view can still set Width and Height on an
        // Icon directly, because local values take priority over style setters.
        Styles.Add(new Style(x => x.OfType<Controls.Icon>())
        {
            Setters =
            {
                new Setter(Controls.Icon.WidthProperty, 20.0),
                new Setter(Controls.Icon.HeightProperty, 20.0)
            }
        });

        // The base look for every Button: Surface fill, LineStrong outline, medium weight, a hand
        // cursor and a 38 minimum height. Each variant class below overrides only the setters it
        // lists, so for example a primary button keeps the 10 corner radius and 14 by 9 padding
        // from here.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Button.ForegroundProperty, new DynamicResourceExtension("Text")),
                new Setter(Button.BorderBrushProperty, new DynamicResourceExtension("LineStrong")),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new Avalonia.CornerRadius(10)),
                new Setter(Button.PaddingProperty, new Avalonia.Thickness(14, 9)),
                new Setter(Button.FontWeightProperty, Avalonia.Media.FontWeight.Medium),
                new Setter(Button.MinHeightProperty, 38.0),
                new Setter(Button.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
                new Setter(Button.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand))
            }
        });
        // Hover colors are set on the template part PART_ContentPresenter because that element
        // draws the visible fill. The theme changes that part's fill for the pointer-over state,
        // so setting only the Button's Background would be replaced while the pointer is over the
        // button.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("LineStrong")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new DynamicResourceExtension("Text"))
            }
        });
        // The pressed state darkens to SurfaceHover. It is added after the pointer-over rule, so
        // while the pointer is over a pressed button, this fill wins.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceHover")) }
        });
        // This rule also matches primary, soft and other variant buttons. The 0.5 opacity
        // therefore dims every disabled button, while the variant rules that follow may replace
        // the fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.5),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Surface"))
            }
        });
        // Primary replaces the fill and text color and drops the border. Because this rule comes
        // after the base Button rule, these four setters win, and padding, radius and minimum
        // height still come from the base rule.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("Brand")),
                new Setter(Button.ForegroundProperty, new DynamicResourceExtension("OnBrand")),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(0)),
                new Setter(Button.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold)
            }
        });
        // Needed because the generic pointer-over rule above would otherwise turn a hovered
        // primary button SurfaceAlt with Text-colored content. This later, narrower rule sets
        // BrandHover and OnBrand instead.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandHover")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new DynamicResourceExtension("OnBrand"))
            }
        });
        // Only the fill changes when pressed. Foreground stays OnBrand from the pointer-over rule
        // above or the descendant rules below.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandPressed")) }
        });
        // The generic disabled rule would repaint the fill with Surface. This rule restores Brand
        // and OnBrand, while the 0.5 opacity from that generic rule still applies, so a disabled
        // primary button looks like a dimmed primary button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Brand")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new DynamicResourceExtension("OnBrand"))
            }
        });
        // Needed because the TextBlock base style sets foreground on the element itself, and an
        // Icon's Foreground is its own property (grey unless set), not the button's. Without these
        // descendant rules, text and icons inside a primary button would not turn OnBrand.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Descendant().OfType<Controls.Icon>())
        {
            Setters = { new Setter(Controls.Icon.ForegroundProperty, new DynamicResourceExtension("OnBrand")) }
        });
        // This rule comes after the base TextBlock rule, so text inside a primary button takes
        // OnBrand instead of Text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("OnBrand")) }
        });
        // Soft is a lighter brand variant: a BrandSoft fill with BrandText content and no border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("soft"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("BrandSoft")),
                new Setter(Button.ForegroundProperty, new DynamicResourceExtension("BrandText")),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(0))
            }
        });
        // The same reasoning as for primary: without this later descendant rule, the base
        // TextBlock rule would keep text inside a soft button in Text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("soft").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandText")) }
        });
        // Icons inside a soft button match its BrandText text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("soft").Descendant().OfType<Controls.Icon>())
        {
            Setters = { new Setter(Controls.Icon.ForegroundProperty, new DynamicResourceExtension("BrandText")) }
        });
        // On hover, the generic rule would turn the fill SurfaceAlt. This rule keeps BrandSoft and
        // lowers opacity to 0.85, so hover shows as a slight fade rather than a color change.
        Styles.Add(new Style(x => x.OfType<Button>().Class("soft").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandSoft")),
                new Setter(Visual.OpacityProperty, 0.85)
            }
        });
        // A transparent brush is still a brush, unlike no background at all, so the whole button
        // area stays hit-testable.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(0))
            }
        });
        // A ghost button stays transparent until hovered and then shows the same SurfaceAlt fill
        // as a regular button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")) }
        });
        // The danger button has a DangerSoft fill and no border; its content color comes from the
        // two descendant rules that follow.
        Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("DangerSoft")),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(0))
            }
        });
        // Text inside a danger button uses the full Danger brush over the soft fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("danger").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Danger")) }
        });
        // Icons follow the same Danger brush as the text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("danger").Descendant().OfType<Controls.Icon>())
        {
            Setters = { new Setter(Controls.Icon.ForegroundProperty, new DynamicResourceExtension("Danger")) }
        });
        // Width and height are both fixed at 36 and padding is zero, so an icon of the default 20
        // size sits centered with 8 units on each side.
        Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
        {
            Setters =
            {
                new Setter(Button.PaddingProperty, new Avalonia.Thickness(0)),
                new Setter(Button.WidthProperty, 36.0),
                new Setter(Button.HeightProperty, 36.0),
                new Setter(Button.MinHeightProperty, 36.0),
                new Setter(Button.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
            }
        });
        // Step buttons are smaller, at 30 by 30, have their own SurfaceAlt fill and a 9 radius,
        // and carry no border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("step"))
        {
            Setters =
            {
                new Setter(Button.WidthProperty, 30.0),
                new Setter(Button.HeightProperty, 30.0),
                new Setter(Button.MinHeightProperty, 30.0),
                new Setter(Button.PaddingProperty, new Avalonia.Thickness(0)),
                new Setter(Button.CornerRadiusProperty, new Avalonia.CornerRadius(9)),
                new Setter(Button.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")),
                new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(0)),
                new Setter(Button.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
            }
        });
        // Hover darkens a step button to SurfaceHover rather than the generic SurfaceAlt, which
        // would match its resting fill and show no change.
        Styles.Add(new Style(x => x.OfType<Button>().Class("step").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceHover")) }
        });
        // Centers text vertically in pills, so a pill that is taller than its text, for example
        // one stretched by a row layout, keeps the text in the middle.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pill").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center) }
        });

        // Link toggles look like plain text: transparent fill, no border, only 4 units of vertical
        // padding, and a Muted color.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("link"))
        {
            Setters =
            {
                new Setter(ToggleButton.BackgroundProperty, Brushes.Transparent),
                new Setter(ToggleButton.BorderThicknessProperty, new Avalonia.Thickness(0)),
                new Setter(ToggleButton.PaddingProperty, new Avalonia.Thickness(0, 4)),
                new Setter(ToggleButton.ForegroundProperty, new DynamicResourceExtension("Muted")),
                new Setter(ToggleButton.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand))
            }
        });
        // The hover rule also sets the presenter fill to Transparent, so the theme's hover fill
        // does not appear; only the color changes, to BrandText.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("link").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new DynamicResourceExtension("BrandText"))
            }
        });
        // A checked link keeps the BrandText color even when the pointer leaves, so it shows which
        // link is active.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("link").Class(":checked").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new DynamicResourceExtension("BrandText"))
            }
        });
        // Can be combined with any variant, for example "primary lg": a taller minimum height,
        // larger text and rounder corners.
        Styles.Add(new Style(x => x.OfType<Button>().Class("lg"))
        {
            Setters =
            {
                new Setter(Button.MinHeightProperty, 56.0),
                new Setter(Button.FontSizeProperty, 17.0),
                new Setter(Button.CornerRadiusProperty, new Avalonia.CornerRadius(14))
            }
        });

        // Base look for all text boxes: Surface fill, Text color, LineStrong border, a 10 radius
        // and a 40 minimum height.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(TextBox.ForegroundProperty, new DynamicResourceExtension("Text")),
                new Setter(TextBox.BorderBrushProperty, new DynamicResourceExtension("LineStrong")),
                new Setter(TextBox.CornerRadiusProperty, new Avalonia.CornerRadius(10)),
                new Setter(TextBox.MinHeightProperty, 40.0),
                new Setter(TextBox.PaddingProperty, new Avalonia.Thickness(12, 9)),
                new Setter(TextBox.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center)
            }
        });
        // PART_BorderElement is the part of the TextBox template that draws the box. Setting its
        // fill back to Surface keeps the box from changing fill on hover; only the border becomes
        // Subtle.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Subtle"))
            }
        });
        // This rule comes after the pointer-over rule, so a focused box shows the Brand border
        // even while hovered. The border thickens from 1 to 1.5.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brand")),
                new Setter(Border.BorderThicknessProperty, new Avalonia.Thickness(1.5))
            }
        });
        // The search class raises the minimum height to 52 and the font size to 16. Thickness(44,
        // 12, 14, 12) starts text 44 units from the left edge, against 14 on the right.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
        {
            Setters =
            {
                new Setter(TextBox.MinHeightProperty, 52.0),
                new Setter(TextBox.FontSizeProperty, 16.0),
                new Setter(TextBox.CornerRadiusProperty, new Avalonia.CornerRadius(14)),
                new Setter(TextBox.PaddingProperty, new Avalonia.Thickness(44, 12, 14, 12))
            }
        });

        // Gives combo boxes the same Surface fill, LineStrong border, 10 radius and 40 minimum
        // height as text boxes, so the two line up in forms.
        Styles.Add(new Style(x => x.OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(ComboBox.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(ComboBox.BorderBrushProperty, new DynamicResourceExtension("LineStrong")),
                new Setter(ComboBox.CornerRadiusProperty, new Avalonia.CornerRadius(10)),
                new Setter(ComboBox.MinHeightProperty, 40.0)
            }
        });

        // Label controls get 13-point medium Muted text with 2 units of space below.
        Styles.Add(new Style(x => x.OfType<Label>())
        {
            Setters =
            {
                new Setter(Label.FontSizeProperty, 13.0),
                new Setter(Label.FontWeightProperty, Avalonia.Media.FontWeight.Medium),
                new Setter(Label.ForegroundProperty, new DynamicResourceExtension("Muted")),
                new Setter(Label.MarginProperty, new Avalonia.Thickness(0, 0, 0, 2))
            }
        });
        // Uses the same four setters as the Label rule, so a TextBlock with the label class
        // matches a Label control in appearance.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.0),
                new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")),
                new Setter(TextBlock.MarginProperty, new Avalonia.Thickness(0, 0, 0, 2))
            }
        });

        // Rail lists drop the default list fill and padding.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail"))
        {
            Setters =
            {
                new Setter(ListBox.BackgroundProperty, Brushes.Transparent),
                new Setter(ListBox.PaddingProperty, new Avalonia.Thickness(0))
            }
        });
        // Rail items are centered, padded 5 units vertically and inset 10 units on each side, so
        // the rounded selection fill does not touch the list edges.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.PaddingProperty, new Avalonia.Thickness(0, 5, 0, 5)),
                new Setter(Avalonia.Layout.Layoutable.MarginProperty, new Avalonia.Thickness(10, 0, 10, 0)),
                new Setter(ListBoxItem.CornerRadiusProperty, new Avalonia.CornerRadius(12)),
                new Setter(ListBoxItem.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
                new Setter(ListBoxItem.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand))
            }
        });
        // Unselected rail text is Muted. The selected rule further down is added later, so it
        // replaces this color when an item is selected.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Muted")) }
        });
        // Rail icons are Muted like rail text; the selected rule further down switches them to
        // BrandText.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Descendant().OfType<Controls.Icon>())
        {
            Setters = { new Setter(Controls.Icon.ForegroundProperty, new DynamicResourceExtension("Muted")) }
        });
        // Without a Name(...) this selects every ContentPresenter in the item's template, not just
        // one part.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")) }
        });
        // The selected rule comes after the pointer-over rule, so a selected rail item keeps
        // BrandSoft while hovered.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandSoft")) }
        });
        // This rule is added after the Muted descendant rule above, so text in the selected item
        // takes BrandText.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandText")) }
        });
        // Icons in the selected item switch to BrandText, matching its text.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rail").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Controls.Icon>())
        {
            Setters = { new Setter(Controls.Icon.ForegroundProperty, new DynamicResourceExtension("BrandText")) }
        });

        // The two Not clauses restrict these default item rules to lists that have neither the
        // rail nor the chips class. This keeps them from fighting the class-specific rules on
        // margin, radius and fill.
        Styles.Add(new Style(x => x.OfType<ListBox>().Not(y => y.Class("rail")).Not(y => y.Class("chips")).Descendant().OfType<ListBoxItem>())
        {
            // A 10 radius with 6 units of side margin and 2 units of vertical margin gives each
            // item a separate rounded outline.
            Setters =
            {
                new Setter(ListBoxItem.CornerRadiusProperty, new Avalonia.CornerRadius(10)),
                new Setter(ListBoxItem.MarginProperty, new Avalonia.Thickness(6, 2, 6, 2)),
                new Setter(ListBoxItem.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand))
            }
        });
        // Matches the same plain lists as above; while the pointer is over an item, its presenter
        // gets the SurfaceAlt fill.
        Styles.Add(new Style(x => x.OfType<ListBox>().Not(y => y.Class("rail")).Not(y => y.Class("chips")).Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            // SurfaceAlt is the same hover fill that regular buttons and ghost buttons use.
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")) }
        });
        // Matches selected items in plain lists; added after the hover rule, so selection wins
        // while the item is also hovered.
        Styles.Add(new Style(x => x.OfType<ListBox>().Not(y => y.Class("rail")).Not(y => y.Class("chips")).Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            // BrandSoft is the same selected fill that rail items and chips use.
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandSoft")) }
        });
        // Names the combined selected-and-hovered state explicitly, so a selected item stays
        // BrandSoft while hovered instead of taking whatever fill the theme gives that combined
        // state.
        Styles.Add(new Style(x => x.OfType<ListBox>().Not(y => y.Class("rail")).Not(y => y.Class("chips")).Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            // Repeats BrandSoft, so hovering a selected item causes no visible change.
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandSoft")) }
        });

        // Chips lists, like rail lists, drop the default list fill and padding.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("chips"))
        {
            Setters =
            {
                new Setter(ListBox.BackgroundProperty, Brushes.Transparent),
                new Setter(ListBox.PaddingProperty, new Avalonia.Thickness(0))
            }
        });
        // Each chip is a pill with a full outline. The margin of 8 on the right and bottom spaces
        // chips apart in both directions if the items wrap onto several rows.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("chips").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.PaddingProperty, new Avalonia.Thickness(14, 8, 14, 8)),
                new Setter(ListBoxItem.MarginProperty, new Avalonia.Thickness(0, 0, 8, 8)),
                new Setter(ListBoxItem.CornerRadiusProperty, new Avalonia.CornerRadius(999)),
                new Setter(ListBoxItem.BorderThicknessProperty, new Avalonia.Thickness(1)),
                new Setter(ListBoxItem.BorderBrushProperty, new DynamicResourceExtension("LineStrong")),
                new Setter(ListBoxItem.BackgroundProperty, new DynamicResourceExtension("Surface")),
                new Setter(ListBoxItem.CursorProperty, new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand))
            }
        });
        // Hovered chips take the SurfaceAlt fill on their presenter.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("chips").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters = { new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAlt")) }
        });
        // A selected chip gets a BrandSoft fill and a Brand outline. Both are set on the
        // presenter, since that element draws the visible chip in the item's template.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("chips").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BrandSoft")),
                new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("Brand"))
            }
        });
        // Text in a selected chip switches to BrandText and semibold. Like the other descendant
        // color rules, it must come after the base TextBlock rule to win.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("chips").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandText")), new Setter(TextBlock.FontWeightProperty, Avalonia.Media.FontWeight.SemiBold) }
        });

        // Sets check box label text to the Text brush, so it follows the light or dark variant
        // like the rest of the text.
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(CheckBox.ForegroundProperty, new DynamicResourceExtension("Text"))
            }
        });
        // With auto-hide allowed, scroll bars shrink when the pointer is not near them, so they
        // take less room over content.
        Styles.Add(new Style(x => x.OfType<ScrollViewer>())
        {
            Setters =
            {
                new Setter(ScrollViewer.AllowAutoHideProperty, true)
            }
        });
    }
}
