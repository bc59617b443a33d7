using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bramemex.Desktop.Views;

/// <summary>
/// Login shown when the server is unreachable: the cashier picks their name and enters
/// a PIN, and sales are kept on this PC until the connection is back.
/// </summary>
public partial class OfflineLoginView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired XAML; its bindings resolve against an
    /// OfflineLoginViewModel DataContext.
    /// </summary>
    public OfflineLoginView() => InitializeComponent();
}
