using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class PosView : UserControl
{
    private PosViewModel? _vm;

    /// <summary>
    /// Loads the markup (PosView.sell.axaml) and focuses the search box whenever the till asks for it.
    /// </summary>
    public PosView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Watch(DataContext as PosViewModel);
        DetachedFromVisualTree += (_, _) => Watch(null);
    }

    private void Watch(PosViewModel? vm)
    {
        if (_vm is not null) _vm.FocusSearchRequested -= FocusSearch;
        _vm = vm;
        if (_vm is not null) _vm.FocusSearchRequested += FocusSearch;
    }

    private void FocusSearch() => SearchBox.Focus();
}
