/*
 * Builds in code the control tree for one device row: its text is bound to the row's data context,
 * while both buttons look up to the enclosing UserControl's data context for their commands and
 * pass the row item along as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class HardwareView : UserControl
{
    // Row layout for one device: name, details and the printer assignment buttons.
    private static Control BuildDeviceRow()
    {
        // Only the top edge is drawn, so stacked rows are split by single lines.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 8, 8, 8)
        };
        // The "Line" brush is looked up dynamically, so the border follows later changes to that
        // resource.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));

        // Name takes the remaining width, details a fixed 220 units and buttons only what they
        // need.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,220,Auto")
        };
        border.Child = grid;

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A path binding reads Label from the row's inherited DataContext.
        nameText.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(nameText);

        var detailText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(detailText, 1);
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("muted");
        grid.Children.Add(detailText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(buttons);

        var receiptsButton = new Button { Content = "Receipts" };
        // An empty Binding passes the row's own DataContext, so the command receives the chosen
        // item.
        receiptsButton.Bind(Button.CommandParameterProperty, new Binding());
        // FindAncestor climbs to the nearest ancestor UserControl, because the row's DataContext
        // is the item, not the object holding the commands.
        receiptsButton.Bind(Button.CommandProperty, new Binding("DataContext.UseForReceiptCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        buttons.Children.Add(receiptsButton);

        var kitchenButton = new Button { Content = "Kitchen" };
        // Same wiring as Receipts; only the command path differs.
        kitchenButton.Bind(Button.CommandParameterProperty, new Binding());
        kitchenButton.Bind(Button.CommandProperty, new Binding("DataContext.UseForKitchenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        buttons.Children.Add(kitchenButton);

        return border;
    }
}
