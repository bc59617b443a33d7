/*
 * Runs the view model's refresh command when the refresh button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class ReportsView : UserControl
{
    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        // A null or non-ReportsViewModel DataContext makes the click do nothing.
        if (DataContext is ReportsViewModel vm)
            _ = vm.RefreshCommand.ExecuteAsync(null);
    }
}
