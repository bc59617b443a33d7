using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
    /// <summary>A statement line: its name, muted, on the left and its amount on the right.</summary>
    private static Control BuildNamedAmountRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
        var name = new TextBlock { Classes = { "muted" } };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var amount = new TextBlock { Classes = { "money" }, [Grid.ColumnProperty] = 1 };
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        grid.Children.Add(name);
        grid.Children.Add(amount);
        return grid;
    }
}
