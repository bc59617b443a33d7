using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Bramemex.Core.Api;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
    /// <summary>
    /// Builds one cheque row without its data: every value comes from bindings resolved against the
    /// row's DataContext, so the same control tree serves any item that exposes these property
    /// names.
    /// </summary>
    private static Control BuildChequeRow()
    {
        // "*,Auto" lets the text column take the leftover width, so long titles are cut by the
        // ellipsis instead of pushing the amount off the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(6, 4, 6, 4)
        };

        var textPanel = new StackPanel { Spacing = 2 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textPanel.Children.Add(title);

        var subtitle = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Sub"));
        subtitle.Classes.Add("caption");
        textPanel.Children.Add(subtitle);

        grid.Children.Add(textPanel);

        var amountPanel = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(amountPanel, 1);

        var amount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        amount.Classes.Add("money");
        // A received cheque's amount shows in the success colour.
        amount.BindClass("success", new Binding("Received"), null);
        amountPanel.Children.Add(amount);

        var status = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Classes.Add("caption");
        // Brand for a received cheque due to be deposited, danger for a bounced one; DueNow needs
        // a pending cheque, so the two never apply together.
        status.BindClass("brand", new Binding("DueNow"), null);
        status.BindClass("danger", new Binding("Bounced"), null);
        amountPanel.Children.Add(status);

        grid.Children.Add(amountPanel);

        return grid;
    }

    private static Control BuildTextLine()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        return text;
    }

    private static Control BuildStatementSection()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var heading = new TextBlock();
        heading.Classes.Add("overline");
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(heading);

        // Each NamedAmount inside the group gets its own row from BuildNamedAmountRow; the group's
        // DataContext supplies Lines, Title and Total.
        var items = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NamedAmount>((item, scope) => BuildNamedAmountRow())
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        panel.Children.Add(items);

        var totalRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        // The "Total" label is fixed text in column 0, so it shows even when Lines is empty or
        // Total is null.
        totalRow.Children.Add(new TextBlock
        {
            Text = "Total",
            FontWeight = FontWeight.SemiBold
        });

        var total = new TextBlock();
        Grid.SetColumn(total, 1);
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        total.Classes.Add("money");
        total.FontWeight = FontWeight.SemiBold;
        totalRow.Children.Add(total);

        panel.Children.Add(totalRow);

        return panel;
    }
}
