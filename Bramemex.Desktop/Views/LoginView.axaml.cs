/*
 * Code-behind for a user control whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the child controls from the paired markup file.
        InitializeComponent();
    }
}
