/*
 * Checks the real start-up: the desktop lifetime's main window, bound to the shell view model,
 * renders the sign-in view once shown, with the shell on LoginViewModel and no banner.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;
using Xunit;

namespace Bramemex.Tests.Jobs;

public class StartTests
{
    [AvaloniaFact]
    public async Task The_start_opens_the_main_window_on_sign_in()
    {
        var desktop = Assert.IsType<ClassicDesktopStyleApplicationLifetime>(Application.Current!.ApplicationLifetime);
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var shell = Assert.IsType<MainWindowViewModel>(window.DataContext);
        window.Show();
        await Till.Until(() => window.GetVisualDescendants().OfType<LoginView>().Any());
        Assert.IsType<LoginViewModel>(shell.Page);
        Assert.Null(shell.Banner);
    }
}
