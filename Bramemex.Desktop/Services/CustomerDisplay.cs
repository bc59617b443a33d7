using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Bramemex.Core.Printing;
using Bramemex.Desktop.Views;

namespace Bramemex.Desktop.Services;

/// <summary>
/// Drives what the customer sees: the customer-facing window on a second screen and the pole
/// display on a serial port, both from <see cref="LocalSettings.CustomerDisplay"/>.
/// </summary>
public sealed class CustomerDisplay(LocalSettings settings)
{
    private readonly CustomerDisplayViewModel _vm = new();
    private CustomerDisplayWindow? _window;

    private static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private static IReadOnlyList<Screen> AllScreens() => MainWindow?.Screens.All ?? [];

    public int ScreenCount => AllScreens().Count;

    public IReadOnlyList<string> ScreenNames() =>
        AllScreens().Select((s, i) => s.DisplayName ?? $"Screen {i + 1}").ToList();

    /// <summary>Opens, moves or closes the window to match the settings.</summary>
    public void Apply()
    {
        var s = settings.CustomerDisplay;
        _vm.Welcome = s.Welcome;
        if (!s.Enabled)
        {
            _window?.Close();
            _window = null;
            return;
        }
        if (_window is null)
        {
            _window = new CustomerDisplayWindow { DataContext = _vm };
            _window.Closed += (_, _) => _window = null;
        }
        // Screen 0 is the one the till is not on; n is the n-th screen.
        var screens = AllScreens();
        var till = MainWindow?.Screens.ScreenFromWindow(MainWindow);
        var target = s.Screen > 0 && s.Screen <= screens.Count
            ? screens[s.Screen - 1]
            : screens.FirstOrDefault(x => !Equals(x, till)) ?? till;
        if (target is not null)
        {
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Position = target.WorkingArea.Position;
        }
        _window.Show();
        if (target is not null && !Equals(target, till)) _window.WindowState = WindowState.FullScreen;
    }

    public void ShowBill(IEnumerable<CustomerLine> lines, string total, string? businessName)
    {
        _vm.Lines.Clear();
        foreach (var l in lines) _vm.Lines.Add(l);
        _vm.BusinessName = businessName ?? "";
        _vm.Total = total;
        // The bill emptied by Pay keeps its count for the paid screen that follows; the welcome shows none.
        if (_vm.Lines.Count > 0) _vm.ItemsText = _vm.Lines.Count == 1 ? "1 item" : $"{_vm.Lines.Count} items";
        // Nothing in the sale yet shows the welcome again.
        _vm.State = _vm.Lines.Count == 0 ? "welcome" : "bill";
        var last = _vm.Lines.LastOrDefault();
        Pole(last is null ? settings.CustomerDisplay.Welcome : PoleDisplay.Pair(last.Name, last.Total),
             PoleDisplay.Pair("TOTAL", total));
    }

    public void ShowPaid(string total, string paid, string? change)
    {
        _vm.Total = total;
        _vm.PaidText = paid;
        _vm.ChangeText = change;
        _vm.State = "paid";
        Pole(PoleDisplay.Pair("PAID", paid), change is null ? "Thank you!" : PoleDisplay.Pair("CHANGE", change));
    }

    private void Pole(string top, string bottom)
    {
        var s = settings.CustomerDisplay;
        if (string.IsNullOrWhiteSpace(s.PolePort)) return;
        // A pole that is unplugged must not stop the sale.
        _ = PoleDisplay.SendAsync(s.PolePort, s.PoleBaud, PoleDisplay.Frame(top, bottom))
            .ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }
}
