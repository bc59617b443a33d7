using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Bramemex.Desktop.Localization;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class RestaurantView : UserControl
{
    /// <summary>
    /// Tables flow left to right and wrap onto new rows as the width shrinks.
    /// </summary>
    internal static readonly FuncTemplate<Panel?> TablesPanelTemplate = new(() => new WrapPanel());

    /// <summary>
    /// Builds one table button per item; the item is reached only through bindings by property
    /// name, so a renamed view model property fails silently and leaves the text blank.
    /// </summary>
    internal static readonly FuncDataTemplate<object> TableTemplate = new((item, _) =>
    {
        var button = new Button();
        button.Classes.Add("table");
        // Each status flag toggles its own style class; the styles decide the colour, and if
        // several flags are true at once, several classes apply together.
        button.BindClass("free", new Binding("IsFree"), null);
        button.BindClass("occupied", new Binding("IsOccupied"), null);
        button.BindClass("bill_printed", new Binding("IsBillPrinted"), null);
        button.BindClass("reserved", new Binding("IsReserved"), null);
        button.BindClass("cleaning", new Binding("IsCleaning"), null);
        button.Bind(Button.CommandProperty, ViewModelBinding("OpenTableCommand"));
        // An empty Binding passes the item itself, so the command receives the clicked table.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 4 };

        var name = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(name);

        var status = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        content.Children.Add(status);

        var details = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        details.Classes.Add("muted");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        content.Children.Add(details);

        button.Content = content;
        return button;
    });

    internal static readonly FuncTemplate<Panel?> AreasPanelTemplate = new(() => new WrapPanel());

    internal static readonly FuncDataTemplate<object> AreaTemplate = new((item, _) =>
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12)
        };
        button.Bind(Button.CommandProperty, ViewModelBinding("SelectAreaCommand"));
        // The clicked area item itself becomes the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        content.Children.Add(name);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        content.Children.Add(description);

        button.Content = content;
        return button;
    });

    public RestaurantView()
    {
        InitializeComponent();
    }

    private static Binding ViewModelBinding(string commandName)
    {
        // Binds to a command on the DataContext of the nearest enclosing UserControl, because each
        // item's own DataContext is the table or area, not the screen's view model.
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }
}
