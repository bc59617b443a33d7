/*
 * Main Avalonia window, whose layout comes from the paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Bramemex.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the controls defined in markup, which don't exist before this call.
        InitializeComponent();
    }
}
