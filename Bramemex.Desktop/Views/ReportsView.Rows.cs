/*
 * Two static factories each build a new row control whose text blocks are bound by path to
 * whatever DataContext the returned control inherits, so the builders read no data themselves. The
 * summary row shows Name and Amount. The breakdown row shows Label plus five figures in
 * fixed-width columns. The "money", "success" and "muted" class names only take effect through
 * matching styles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Bramemex.Desktop.Views;

public partial class ReportsView : UserControl
{
    // Summary line: caption on the left, bold amount on the right.
    private static Control BuildSummaryRow()
    {
        // The star column takes whatever width the auto column leaves, so the amount keeps its
        // natural size at the right edge. For example, in a 300px row with a 60px amount, the
        // caption gets 240px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 3, 0, 3)
        };

        var caption = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The path resolves against the inherited DataContext when the row is displayed, not when
        // it is built here.
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(caption);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        // The caption sets no column, so it sits in column 0 by default.
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        amount.Classes.Add("money");
        grid.Children.Add(amount);

        return grid;
    }

    // Breakdown line: label followed by five right-aligned figures under a divider.
    private static Control BuildBreakdownRow()
    {
        // Only the bottom edge has thickness, so each row draws one divider line beneath itself.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 7, 0, 7)
        };
        // The "Line" brush is looked up reactively once the border joins a resource tree. It is
        // then reapplied if that resource changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Line"));

        // Fixed pixel widths, unlike Auto, keep the figures aligned vertically across every row.
        // The five figure columns take 440px, so at 600px wide the label gets 160px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel))
            }
        };
        border.Child = grid;

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(name);

        var bills = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(bills, 1);
        bills.Bind(TextBlock.TextProperty, new Binding("Invoices"));
        bills.Classes.Add("money");
        grid.Children.Add(bills);

        var quantity = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(quantity, 2);
        quantity.Bind(TextBlock.TextProperty, new Binding("Qty"));
        quantity.Classes.Add("money");
        grid.Children.Add(quantity);

        var revenue = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(revenue, 3);
        revenue.Bind(TextBlock.TextProperty, new Binding("Revenue"));
        revenue.Classes.Add("money");
        grid.Children.Add(revenue);

        var profit = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(profit, 4);
        profit.Bind(TextBlock.TextProperty, new Binding("Profit"));
        profit.Classes.Add("money");
        profit.Classes.Add("success");
        grid.Children.Add(profit);

        var share = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(share, 5);
        // "Margin" is a path on the data item, unrelated to the TextBlock's own Margin property.
        share.Bind(TextBlock.TextProperty, new Binding("Margin"));
        share.Classes.Add("money");
        share.Classes.Add("muted");
        grid.Children.Add(share);

        // The border is returned rather than the grid, so the padding and divider wrap the whole
        // row.
        return border;
    }
}
