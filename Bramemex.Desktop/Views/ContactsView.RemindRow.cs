/*
 * Builds, in code, the row used by RemindRowTemplate: a name, a balance text, and in a fixed right
 * column either a WhatsApp button or a "Sent" label. The row binds Name, BalanceText and Done on
 * its own data item, and the button passes that item to RemindOnWhatsAppCommand on the enclosing
 * view's DataContext. The view's constructor fills itself through Populate rather than through
 * loaded markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Bramemex.Desktop.Views;

public partial class ContactsView : UserControl
{
    public ContactsView() => InitializeComponent();
    private void InitializeComponent() => Populate(this);

    /// <summary>
    /// The true argument turns on recycling, so a built row may be reused for another item; this
    /// works because every value in the row comes from a binding.
    /// </summary>
    public static FuncDataTemplate<object> RemindRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildRemindRow(), true);

    private static Control BuildRemindRow()
    {
        // Column 0 takes the spare width, column 1 sizes to the amount, and column 2 is fixed at
        // 110, so the buttons and labels line up across rows.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,110"),
            Margin = new Thickness(0, 0, 0, 6)
        };

        // Ellipsis trimming shortens a long name within the star column instead of pushing into
        // the amount.
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var amount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        Grid.SetColumn(amount, 1);
        amount.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        // The money class lets styles that target .money format the balance text.
        amount.Classes.Add("money");
        row.Children.Add(amount);

        var whatsApp = new Button
        {
            Content = "WhatsApp",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(whatsApp, 2);
        // The ! prefix negates Done, so the button shows only while Done is false.
        whatsApp.Bind(Visual.IsVisibleProperty, new Binding("!Done"));
        // The row's DataContext is the remind row, so the command is looked up on the nearest
        // enclosing UserControl's DataContext.
        whatsApp.Bind(Button.CommandProperty, new Binding("DataContext.RemindOnWhatsAppCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the row itself as the parameter.
        whatsApp.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(whatsApp);

        var sent = new TextBlock
        {
            Text = "Sent",
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This shares column 2 with the button; the Done and !Done bindings make exactly one
        // of the two visible.
        Grid.SetColumn(sent, 2);
        sent.Bind(Visual.IsVisibleProperty, new Binding("Done"));
        row.Children.Add(sent);

        return row;
    }
}
