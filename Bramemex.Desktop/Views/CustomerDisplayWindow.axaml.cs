/*
 * Avalonia window whose contents come entirely from its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bramemex.Desktop.Views;

public partial class CustomerDisplayWindow : Window
{
    public CustomerDisplayWindow()
    {
        // Builds the markup-defined controls.
        InitializeComponent();
    }
}
