using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

/// <summary>
/// Item panels and item templates used by the money view's lists.
/// </summary>
public partial class MoneyView : UserControl
{
    /// <summary>Horizontal stack used as an items panel.</summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
    });

    /// <summary>Wrapping items panel for the line list.</summary>
    private static readonly FuncTemplate<Panel?> LinesItemsPanel = new(() => new WrapPanel());

    /// <summary>
    /// Label + sublabel on the left, right-aligned bold monetary value on the
    /// right. The label and the value get the <c>muted</c> class when the payment
    /// is void; the value gets <c>success</c> when the money came in.
    /// </summary>
    private static readonly FuncDataTemplate<object> LineItemTemplate = new((_, _) =>
    {
        // Each binding casts its source to PaymentLine, so items placed in a list using this
        // template have to be payment lines, even though the template is typed for object.
        var label = new TextBlock
        {
            [!TextBlock.TextProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.Title), static o => ((PaymentLine)o).Title, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
            },
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The same Void path is bound again on the value below, so label and amount grey out
        // together; dropping either binding leaves one half of the row highlighted while the other
        // is muted.
        label.BindClass("muted", new CompiledBindingExtension
        {
            Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.Void), static o => ((PaymentLine)o).Void, null, typeof(bool)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
        }, null);

        // The money class is fixed here, while success and muted come and go with the item's
        // state.
        var value = new TextBlock
        {
            [!TextBlock.TextProperty] = new CompiledBindingExtension
            {
                Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.AmountText), static o => ((PaymentLine)o).AmountText, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
            },
            [Grid.ColumnProperty] = 1,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "money" },
        };
        // Both class bindings write to the value's class list independently, so an item that is
        // muted and a success carries both classes at once; the look then depends on which style
        // wins in the stylesheet, not on the order of these calls.
        value.BindClass("success", new CompiledBindingExtension
        {
            Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.In), static o => ((PaymentLine)o).In, null, typeof(bool)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
        }, null);
        value.BindClass("muted", new CompiledBindingExtension
        {
            Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.Void), static o => ((PaymentLine)o).Void, null, typeof(bool)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
        }, null);

        // The star column takes whatever width the value leaves, so a long label or sublabel is
        // cut off with an ellipsis and never pushes the amount out of view; the value's
        // Grid.Column of 1 puts it in the Auto column.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Margin = new Thickness(6, 4, 6, 4),
            Children =
            {
                new StackPanel
                {
                    // Spacing of 2 together with a margin of 6 by 4 keeps each payment row compact.
                    Spacing = 2,
                    Children =
                    {
                        label,
                        new TextBlock { [!TextBlock.TextProperty] = new CompiledBindingExtension
                        {
                            Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(PaymentLine.Sub), static o => ((PaymentLine)o).Sub, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                        }, Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                },
                value,
            }
        };
    });

    /// <summary>Wrapping items panel for the tile list.</summary>
    private static readonly FuncTemplate<Panel?> TilesItemsPanel = new(() => new WrapPanel());

    /// <summary>
    /// Compact tile: a caption label above a bare <c>h2 money</c> value.
    /// </summary>
    private static readonly FuncDataTemplate<object> TileItemTemplate = new((_, _) => new Border
    {
        Classes = { "card" },
        Margin = new Thickness(0, 0, 12, 0),
        Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // The tile shows only the label and the amount: it has no sublabel and no
                    // success or muted classes, so its amount never changes style with the item's
                    // state.
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new CompiledBindingExtension
                    {
                        Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(NamedAmount.Name), static o => ((NamedAmount)o).Name, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                    }
                },
                new TextBlock
                {
                    Classes = { "h2", "money" },
                    [!TextBlock.TextProperty] = new CompiledBindingExtension
                    {
                        Path = new CompiledBindingPathBuilder().Property(new ClrPropertyInfo(nameof(NamedAmount.Amount), static o => ((NamedAmount)o).Amount, null, typeof(string)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()
                    }
                }
            }
        }
    });
}
