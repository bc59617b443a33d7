using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

/// <summary>The close-out sheet as a scrollable column.</summary>
public partial class CloseRegisterView : UserControl
{
    /// <summary>
    /// Loads the markup, whose bindings are compiled against CloseRegisterViewModel.
    /// </summary>
    public CloseRegisterView() => InitializeComponent();
}
