using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class HrView : UserControl
{
    public HrView()
    {
        // Builds the controls from HrView.axaml, whose compiled bindings expect an HrViewModel.
        InitializeComponent();
    }
}
