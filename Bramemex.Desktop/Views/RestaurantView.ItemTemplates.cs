/*
 * Builds in code the item panels and row templates that RestaurantView's body, order and footer
 * builders plug into their ItemsControls and ComboBox. Each template gets its row object as
 * DataContext and binds its text and visibility by property name. Buttons in a row reach commands
 * on the screen's view model through ViewModelBinding, while an empty or member Binding supplies
 * the row-level command parameter. Style classes such as "table", "muted" and "step" leave colours
 * and sizes to styles defined elsewhere.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Bramemex.Core.Api;
using Bramemex.Desktop.Controls;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class RestaurantView : UserControl
{
    /// <summary>
    /// Tables flow left to right and wrap onto new rows as the width shrinks.
    /// </summary>
    private static Panel CreateTablesPanel() => new WrapPanel();

    /// <summary>
    /// Builds one table button per item; the item is reached through bindings by property name,
    /// taken with nameof so a renamed view model property fails the build.
    /// </summary>
    private static Control CreateTableTile(TableTile item, INameScope _)
    {
        var button = new Button();
        // The "table" class picks up the base tile style set in InitializeLayout, which fixes
        // size, padding, corners and gutter; the state classes below only add colours on top.
        button.Classes.Add("table");
        // Each status flag toggles its own style class; the styles decide the colour, and if
        // several flags are true at once, several classes apply together.
        button.BindClass("free", new Binding(nameof(TableTile.IsFree)), null!);
        button.BindClass("occupied", new Binding(nameof(TableTile.IsOccupied)), null!);
        button.BindClass("bill_printed", new Binding(nameof(TableTile.IsBillPrinted)), null!);
        button.BindClass("reserved", new Binding(nameof(TableTile.IsReserved)), null!);
        button.BindClass("cleaning", new Binding(nameof(TableTile.IsCleaning)), null!);
        // The open command lives on the screen's view model, not on the tile, so it is found
        // through the enclosing UserControl.
        button.Bind(Button.CommandProperty, ViewModelBinding(nameof(RestaurantViewModel.OpenTableCommand)));
        // An empty Binding passes the item itself, so the command receives the clicked table.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // Name, status and detail stack top to bottom with 4 units between them inside the tile's
        // padding.
        var content = new StackPanel { Spacing = 4 };

        var name = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(TableTile.Name)));
        content.Children.Add(name);

        var status = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(TableTile.Status)));
        content.Children.Add(status);

        var details = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        details.Classes.Add("muted");
        details.Bind(TextBlock.TextProperty, new Binding(nameof(TableTile.Detail)));
        content.Children.Add(details);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Counter orders also wrap; the button's own right and bottom margin of 10 makes the gutter,
    /// since the WrapPanel adds no spacing.
    /// </summary>
    private static Panel CreateCounterOrdersPanel() => new WrapPanel();

    private static Control CreateCounterOrder(CounterOrder item, INameScope _)
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12)
        };
        // Same lookup as the table tile: the command is on the screen's view model and the clicked
        // order is the parameter.
        button.Bind(Button.CommandProperty, ViewModelBinding(nameof(RestaurantViewModel.OpenCounterCommand)));
        // The clicked counter order itself becomes the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(CounterOrder.Title)));
        content.Children.Add(name);

        var total = new TextBlock();
        total.Bind(TextBlock.TextProperty, new Binding(nameof(CounterOrder.Total)));
        total.Classes.Add("muted");
        content.Children.Add(total);

        button.Content = content;
        return button;
    }

    private static Control CreateSearchResult(ResultViewModel item, INameScope _)
    {
        // The price is docked right and added first, so the name, added last to the DockPanel,
        // fills the rest of the row.
        var price = new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(ResultViewModel.PriceText)) };
        DockPanel.SetDock(price, Dock.Right);
        // Stretching both the button and its content makes the whole row clickable and pushes the
        // price to the right edge. Unlike the other templates, the parameter is the result's Item
        // member, not the result row itself.
        return new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            [!Button.CommandProperty] = ViewModelBinding(nameof(RestaurantViewModel.PickItemCommand)),
            [!Button.CommandParameterProperty] = new Binding(nameof(ResultViewModel.Item)),
            Content = new DockPanel
            {
                Children = { price, new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(ResultViewModel.Name)) } },
            },
        };
    }

    /// <summary>
    /// One order line: the amount and state on the right, −/+ on the left while the line is not
    /// sent, and the title with its modifiers and note filling the rest.
    /// </summary>
    private static Control CreateOrderLine(OrderLineRow item, INameScope _)
    {
        // Each step button sends its own order line, via the empty Binding, to a command on the
        // screen's view model; its icon data is looked up once by CreateIcon.
        Button Step(string command, string iconKey) => new Button
        {
            Classes = { "step" },
            [!Button.CommandProperty] = ViewModelBinding(command),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = CreateIcon(iconKey, 14),
        };

        // Added first and docked right, so the amount and state keep their width before the other
        // parts are placed.
        var summary = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!TextBlock.TextProperty] = new Binding(nameof(OrderLineRow.Total)),
                },
                new TextBlock
                {
                    FontSize = 12,
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!TextBlock.TextProperty] = new Binding(nameof(OrderLineRow.State)),
                },
            },
        };
        DockPanel.SetDock(summary, Dock.Right);

        // Docked left after the summary; hiding it when IsNew is false lets the details move left
        // into its space.
        var steps = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 8, 0),
            [!Visual.IsVisibleProperty] = new Binding(nameof(OrderLineRow.IsNew)),
            Children =
            {
                Step(nameof(RestaurantViewModel.LessCommand), "IconMinus"),
                Step(nameof(RestaurantViewModel.MoreCommand), "IconPlus"),
            },
        };
        DockPanel.SetDock(steps, Dock.Left);

        // Last and undocked, so it fills the width left between the steps and the summary; the
        // extras line wraps there and is hidden when HasExtras is false.
        var details = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = new Binding(nameof(OrderLineRow.Title)),
                },
                new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" },
                    [!TextBlock.TextProperty] = new Binding(nameof(OrderLineRow.Extras)),
                    [!Visual.IsVisibleProperty] = new Binding(nameof(OrderLineRow.HasExtras)),
                },
            },
        };

        // The bottom rule uses the dynamic "Line" brush, so it follows theme changes like the
        // report rows.
        return new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 10),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Line"),
            Child = new DockPanel { Children = { summary, steps, details } },
        };
    }

    /// <summary>
    /// The payment ComboBox shows each method by its Name only; the selected object itself is what
    /// goes back to the view model.
    /// </summary>
    private static Control CreatePaymentMethod(PaymentMethod item, INameScope _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(PaymentMethod.Name)) };

    /// <summary>
    /// IsChecked binds two-way by default, so ticking a box writes back to the choice's Selected,
    /// and the label becomes the CheckBox content.
    /// </summary>
    private static Control CreateOptionChoice(OptionChoice item, INameScope _) => new CheckBox
    {
        [!ToggleButton.IsCheckedProperty] = new Binding(nameof(OptionChoice.Selected)),
        [!ContentControl.ContentProperty] = new Binding(nameof(OptionChoice.Label)),
    };

    /// <summary>
    /// For example, nameof(RestaurantViewModel.LessCommand) yields the path
    /// "DataContext.LessCommand" resolved on the nearest UserControl ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string commandName)
    {
        // Binds to a command on the DataContext of the nearest enclosing UserControl, because each
        // item's own DataContext is the row, not the screen's view model.
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }
}
