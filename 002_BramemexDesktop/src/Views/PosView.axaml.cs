using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class PosView : UserControl
{
    /// <summary>
    /// Loads the markup, whose Click and KeyDown handlers must exist on this class.
    /// </summary>
    public PosView() => InitializeComponent();
}
