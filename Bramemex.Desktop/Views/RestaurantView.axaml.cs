using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Bramemex.Core.Api;
using Bramemex.Desktop.Controls;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class RestaurantView : UserControl
{
    /// <summary>
    /// The constructor builds the whole visual tree in code through InitializeLayout. Every binding
    /// below uses a bare property path, so it resolves against the DataContext the view is given.
    /// That context is expected to expose the RestaurantViewModel members named through nameof.
    /// </summary>
    public RestaurantView()
    {
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // Base look for every Button with the "table" class: a fixed 158 by 104 tile with a 12
        // pixel gap on its right and bottom, and content pinned to the top left.
        Styles.Add(new Style(x => x.OfType<Button>().Class("table"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 158d),
                new Setter(Layoutable.HeightProperty, 104d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Top),
            },
        });
        // Each table state is a second class on the same button. For example, a tile with the
        // classes "table" and "free" gets the SuccessSoft background and the Success border. A
        // state string with no style here keeps only the base look.
        Styles.Add(CreateTableStateStyle("free", "SuccessSoft", "Success"));
        Styles.Add(CreateTableStateStyle("occupied", "BrandSoft", "Brand"));
        Styles.Add(CreateTableStateStyle("bill_printed", "InfoSoft", "Info"));
        Styles.Add(CreateTableStateStyle("reserved", "PurpleSoft", "Purple"));
        Styles.Add(CreateTableStateStyle("cleaning", "WarningSoft", "Warning"));
        // While the pointer is over a table tile, only the PART_ContentPresenter inside its
        // control template is dimmed to 0.88 opacity. The selector reaches into the template, so
        // it takes effect only if the button's template names its presenter that way.
        Styles.Add(new Style(x => x.OfType<Button>().Class("table").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.88),
            },
        });

        // DockPanel stretches its last child over the remaining space. The body must therefore be
        // added after the header, which docks top, and the notice, which docks bottom. If the body
        // were added earlier, it would claim the whole area.
        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildNotice());
        root.Children.Add(BuildBody());
    }

    /// <summary>
    /// Builds the selector Button.table.&lt;state&gt;, so both classes must be present for the
    /// colours to apply. The colours are dynamic resources, so a resource or theme change at run
    /// time restyles tiles that already exist.
    /// </summary>
    private static Style CreateTableStateStyle(string state, string background, string border)
    {
        return new Style(x => x.OfType<Button>().Class("table").Class(state))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(background)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension(border)),
            },
        };
    }

    /// <summary>
    /// Looks the key up in the application's resources. It returns null when there is no running
    /// Application or the key is not found, so callers get an empty value rather than an exception.
    /// </summary>
    private static object? FindStaticResource(string key)
    {
        return Application.Current is { } app && app.TryFindResource(key, out var value) ? value : null;
    }

    /// <summary>
    /// Creates a square icon whose side is the given size. Its Data is read once from the
    /// application resource under resourceKey, so it does not follow later resource changes, unlike
    /// the dynamic foreground bindings used elsewhere.
    /// </summary>
    private static Icon CreateIcon(string resourceKey, double size)
    {
        var icon = new Icon { Width = size, Height = size };
        // When the key is missing, Data is set to null.
        icon.SetValue(Icon.DataProperty, FindStaticResource(resourceKey));
        return icon;
    }

    /// <summary>
    /// Header row: a right-docked strip of actions and a title block that takes the remaining
    /// width.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new DockPanel { Margin = new Thickness(24, 20, 24, 4) };
        DockPanel.SetDock(header, Dock.Top);

        var refreshIcon = CreateIcon("IconRefresh", 18);
        // The indexer with ! binds the foreground to the Muted resource dynamically, so the icon
        // colour tracks theme changes.
        refreshIcon[!Icon.ForegroundProperty] = new DynamicResourceExtension("Muted");

        var refresh = new Button
        {
            Classes = { "ghost", "icon" },
            [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.RefreshCommand)),
            Content = refreshIcon,
        };
        // The button shows only an icon, so the tooltip gives it a readable name.
        ToolTip.SetTip(refresh, "Refresh");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // TextBox.Text binds two-way by default, so what the user types next to this
                    // label is pushed into the view model's Guests.
                    Text = "Guests",
                    VerticalAlignment = VerticalAlignment.Center,
                    Classes = { "label" },
                },
                new TextBox
                {
                    [!TextBox.TextProperty] = new Binding(nameof(RestaurantViewModel.Guests)),
                    Width = 60,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                },
                new Button
                {
                    Classes = { "soft" },
                    [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.NewTakeawayCommand)),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            CreateIcon("IconTakeaway", 18),
                            new TextBlock { Text = "New takeaway" },
                        },
                    },
                },
                refresh,
                new Button
                {
                    Classes = { "ghost" },
                    Content = "← Back",
                    [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.BackCommand)),
                },
            },
        };
        // The actions are docked right and added before the title stack, so the title, as the last
        // child, fills what is left. Reversing the order would make the actions fill the row
        // instead.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);

        header.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Tables" },
                new TextBlock { Classes = { "caption" }, Text = "Tap a table to take or continue its order." },
            },
        });

        return header;
    }

    /// <summary>
    /// Status strip under the body. It is shown only while Status is not null, so an empty string
    /// still shows an empty strip.
    /// </summary>
    private Control BuildNotice()
    {
        var message = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(RestaurantViewModel.Status)),
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap,
        };
        // The "danger" class follows StatusIsError on the text and on the border. This styles both in
        // the error look together. The null anchor is passed because the binding needs no anchor
        // here.
        message.BindClass("danger", new Binding(nameof(RestaurantViewModel.StatusIsError)), null!);

        var notice = new Border
        {
            Classes = { "notice" },
            Margin = new Thickness(24, 0, 24, 16),
            [!Visual.IsVisibleProperty] = new Binding(nameof(RestaurantViewModel.Status)) { Converter = ObjectConverters.IsNotNull },
            Child = message,
        };
        notice.BindClass("danger", new Binding(nameof(RestaurantViewModel.StatusIsError)), null!);
        // Docked bottom, so the strip spans the full width below both body columns.
        DockPanel.SetDock(notice, Dock.Bottom);
        return notice;
    }

    /// <summary>
    /// Two columns: the table list takes all the width left over after a fixed 440 pixel order card
    /// on the right.
    /// </summary>
    private Control BuildBody()
    {
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,440"),
            Margin = new Thickness(24, 12, 20, 20),
        };

        // Tables, a heading and counter orders share one StackPanel inside one ScrollViewer, so
        // both lists scroll together as one page.
        var tablesScroller = new ScrollViewer
        {
            Margin = new Thickness(0, 0, 20, 0),
            Content = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new ItemsControl
                    {
                        // Tiles come from Tables and are built by CreateTableTile. The counter
                        // orders below use their own panel and item builder.
                        [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Tables)),
                        ItemsPanel = new FuncTemplate<Panel?>(CreateTablesPanel),
                        ItemTemplate = new FuncDataTemplate<TableTile>(CreateTableTile),
                    },
                    new TextBlock
                    {
                        Text = "TAKEAWAY AND DELIVERY",
                        Classes = { "overline" },
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Counter)),
                        ItemsPanel = new FuncTemplate<Panel?>(CreateCounterOrdersPanel),
                        ItemTemplate = new FuncDataTemplate<CounterOrder>(CreateCounterOrder),
                    },
                },
            },
        };
        Grid.SetColumn(tablesScroller, 0);
        body.Children.Add(tablesScroller);

        // The card stacks two children at the same spot in a plain Panel. Their visibility
        // bindings are opposites on HasOrder, so exactly one of them is shown at a time.
        var card = new Border
        {
            Classes = { "card" },
            Child = new Panel
            {
                Children =
                {
                    BuildEmptyOrder(),
                    BuildOrder(),
                },
            },
        };
        // The card sits in the fixed 440 pixel column.
        Grid.SetColumn(card, 1);
        body.Children.Add(card);

        return body;
    }

    /// <summary>
    /// Placeholder shown in the card while there is no open order.
    /// </summary>
    private Control BuildEmptyOrder()
    {
        var icon = CreateIcon("IconTables", 34);
        icon[!Icon.ForegroundProperty] = new DynamicResourceExtension("Subtle");
        icon.HorizontalAlignment = HorizontalAlignment.Center;

        // The "!" prefix negates the bound value, so this is visible only while HasOrder is false.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            [!Visual.IsVisibleProperty] = new Binding("!" + nameof(RestaurantViewModel.HasOrder)),
            Children =
            {
                icon,
                new TextBlock
                {
                    Text = "Pick a table or start a takeaway.",
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
    }

    /// <summary>
    /// Order editor. DockPanel hands out space in child order: the title at the top, then the
    /// footer at the bottom, then search, options, results and the lines header at the top. The
    /// lines ScrollViewer comes last and fills whatever remains.
    /// </summary>
    private Control BuildOrder()
    {
        var order = new DockPanel
        {
            [!Visual.IsVisibleProperty] = new Binding(nameof(RestaurantViewModel.HasOrder)),
        };

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(RestaurantViewModel.OrderTitle)),
            Classes = { "h1" },
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(title, Dock.Top);
        order.Children.Add(title);

        // Added second, so the footer reserves its bottom space before the top-docked search,
        // options and results take theirs. A long result list therefore cannot push the Send and
        // Settle buttons out of view.
        order.Children.Add(BuildOrderFooter());

        var search = new TextBox
        {
            [!TextBox.TextProperty] = new Binding(nameof(RestaurantViewModel.Search)),
            Watermark = "Add an item — search the menu",
        };
        DockPanel.SetDock(search, Dock.Top);
        order.Children.Add(search);

        order.Children.Add(BuildOptionsPanel());

        // Results are docked top and have no ScrollViewer of their own, so a long result list
        // takes height away from the order lines below it.
        var results = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Results)),
            Margin = new Thickness(0, 6, 0, 0),
            ItemTemplate = new FuncDataTemplate<ResultViewModel>(CreateSearchResult),
        };
        DockPanel.SetDock(results, Dock.Top);
        order.Children.Add(results);

        // Placed in the Auto column, so it sizes to its own text and lines up at the right edge.
        var amountHeader = new TextBlock
        {
            Classes = { "overline" },
            Text = "AMOUNT · STATUS",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(amountHeader, 1);

        // The column header row appears only while HasLines is true.
        var linesHeader = new Border
        {
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 8, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding(nameof(RestaurantViewModel.HasLines)),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 4),
                Children =
                {
                    new TextBlock { Classes = { "overline" }, Text = "ITEM" },
                    amountHeader,
                },
            },
        };
        DockPanel.SetDock(linesHeader, Dock.Top);
        order.Children.Add(linesHeader);

        // As the DockPanel's last child, this fills the remaining height, and its ScrollViewer
        // scrolls the order lines within that height.
        order.Children.Add(new ScrollViewer
        {
            Margin = new Thickness(0, 4, 0, 0),
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Lines)),
                ItemTemplate = new FuncDataTemplate<OrderLineRow>(CreateOrderLine),
            },
        });

        return order;
    }

    /// <summary>
    /// Footer stacked top to bottom: a subtotal row, the optional bill text, the send and pre-bill
    /// pair, and the payment method picker with settle.
    /// </summary>
    private Control BuildOrderFooter()
    {
        var subtotal = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(RestaurantViewModel.Subtotal)),
            FontSize = 18,
            FontWeight = FontWeight.Bold,
        };
        // Docked right and added before the label, so the label fills the rest of the row and the
        // amount sits at the right edge.
        DockPanel.SetDock(subtotal, Dock.Right);

        var preBill = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Pre-bill",
            [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.BillCommand)),
        };
        // Column 1 of the "*,*" grid, so Pre-bill takes the right half. Send to kitchen stays in
        // column 0 by default and takes the left half.
        Grid.SetColumn(preBill, 1);

        var settle = new Button
        {
            Classes = { "primary" },
            Content = "Settle",
            [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.SettleCommand)),
        };
        // Column 1 here is Auto, so Settle keeps its natural width while the ComboBox in column 0
        // stretches.
        Grid.SetColumn(settle, 1);

        // The bill text line is shown only while BillText is not null; an empty string would still
        // take up a row.
        var footer = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        subtotal,
                        new TextBlock
                        {
                            Text = "Subtotal",
                            FontSize = 18,
                            FontWeight = FontWeight.Bold,
                        },
                    },
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(RestaurantViewModel.BillText)),
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding(nameof(RestaurantViewModel.BillText)) { Converter = ObjectConverters.IsNotNull },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new Button
                        {
                            Classes = { "primary" },
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            Content = "Send to kitchen",
                            [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.SendCommand)),
                        },
                        preBill,
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new ComboBox
                        {
                            // The ComboBox lists Methods, and the picked item is written back
                            // through Method.
                            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Methods)),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(RestaurantViewModel.Method)),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            ItemTemplate = new FuncDataTemplate<PaymentMethod>(CreatePaymentMethod),
                        },
                        settle,
                    },
                },
            },
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        return footer;
    }

    /// <summary>
    /// Option picker for the item being added, shown only while ChoosingOptions is true. Its Add
    /// and Cancel buttons run ConfirmOptionsCommand and CancelOptionsCommand.
    /// </summary>
    private Control BuildOptionsPanel()
    {
        var options = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("BrandSoft"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding(nameof(RestaurantViewModel.ChoosingOptions)),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(nameof(RestaurantViewModel.OptionsTitle)),
                        FontWeight = FontWeight.SemiBold,
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(RestaurantViewModel.Options)),
                        ItemTemplate = new FuncDataTemplate<OptionChoice>(CreateOptionChoice),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                Classes = { "primary" },
                                Content = "Add",
                                [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.ConfirmOptionsCommand)),
                            },
                            new Button
                            {
                                Content = "Cancel",
                                [!Button.CommandProperty] = new Binding(nameof(RestaurantViewModel.CancelOptionsCommand)),
                            },
                        },
                    },
                },
            },
        };
        // Docked top, and BuildOrder adds it after the search box and before the results, so it
        // appears between them.
        DockPanel.SetDock(options, Dock.Top);
        return options;
    }
}
