using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Desktop.Services;
using Bramemex.Core.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly ViewModelBase _back;

    public bool IsRegistered => _app.Settings.DeviceId != null;

    [RelayCommand]
    private async Task OpenBackOfficeAsync()
    {
        // The app's own sign-in, not a second one: the logged-in account becomes
        // the web session, and the browser lands on the page.
        try
        {
            // Throws on failure and lands in the catch below, so nothing opens without a handoff.
            var handoff = await _app.Api.WebHandoffAsync();
            // UseShellExecute lets the system open the address in the default browser; without it
            // Process.Start treats the address as a program.
            Process.Start(new ProcessStartInfo(handoff.Url) { UseShellExecute = true });
            // Clears an error left by an earlier attempt.
            BackOfficeText = "";
        }
        catch (System.Exception ex) { BackOfficeText = "Could not open the back office: " + ex.Message; }
    }

    [RelayCommand]
    private async Task RegisterDeviceAsync()
    {
        try
        {
            // Trusted by default: the setup is the only device there is, and without
            // a trusted device offline sales wait for approval that cannot be given.
            var d = await _app.RegisterThisPcAsync(_app.Settings.WarehouseId);
            // IsRegistered is computed from settings, so the view only learns of the change
            // through this call.
            OnPropertyChanged(nameof(IsRegistered));
            DeviceText = $"Registered as \"{d.Name}\" (trusted). Offline selling is on.";
            // Refresh the saved list and the number batch now, so the first offline
            // sale does not have to reach the network first.
            if (_app.Sync is not null)
            {
                // Runs after the success message, so a failure here replaces that message with its
                // own error even though the PC is registered.
                await _app.Sync.RefreshRosterAsync();
                await _app.Sync.EnsureNumbersAsync(d.Id);
            }
        }
        catch (ApiException ex) when (ex.Status == 403) { DeviceText = "You need the Devices permission (ask the owner)."; }
        catch (System.Exception ex) { DeviceText = ex.Message; }
    }

    [ObservableProperty] private string? _deviceText;
    [ObservableProperty] private string _backOfficeText = "";

    public IReadOnlyList<string> Themes { get; } = new[] { "system", "light", "dark" };

    [ObservableProperty] private string _theme = "system";
    [ObservableProperty] private string? _updateStatus;

    public SettingsViewModel(AppServices app, MainWindowViewModel shell, ViewModelBase back)
    {
        _app = app; _shell = shell; _back = back;
        // Backing fields are set directly so the constructor raises no change events and, for the
        // theme, does not save and apply it again.
        _deviceText = app.Settings.DeviceId is not null ? "This PC is registered for offline selling." : null;
        _theme = app.Settings.Theme;
    }

    /// <summary>One glance at what will print where, since there are three printers.</summary>
    public string PrinterSummary =>
        $"Receipts: {PrinterFactory.Describe(_app.Settings.Printer)}\n" +
        $"Kitchen tickets: {(_app.Settings.Kitchen.SameAsReceipt ? "the receipt printer" : PrinterFactory.Describe(_app.Settings.Kitchen))}\n" +
        $"Cash drawer: {(_app.Settings.Drawer.Mode == "none" ? "none" : _app.Settings.Drawer.Mode == "serial" ? $"own port {_app.Settings.Drawer.SerialPort}" : "through the receipt printer")}\n" +
        $"Customer display: {(_app.Settings.CustomerDisplay.Enabled ? "on" : "off")}";

    [RelayCommand]
    private void OpenHardware() => _shell.Show(new HardwareViewModel(_app, _shell, this));

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        // The checker changes files in place, so it has to run from the built
        // copy. A run from a development folder explains that instead of failing.
        if (!_app.Updates.IsInstalled)
        {
            UpdateStatus = "This copy was not installed with the Bramemex installer, so it cannot update itself.";
            return;
        }
        UpdateStatus = "Checking…";
        // CheckAsync catches a failed check (an unreachable server or an error) and reports it only
        // through Stage; the decision it returns is then the last good one, so Stage is read first.
        var d = await _app.Updates.CheckAsync();
        UpdateStatus = _app.Updates.Stage == UpdateStage.Failed
            ? "Could not check for updates. Check the internet connection and try again."
            : d.Urgency == Bramemex.Core.Updates.UpdateUrgency.None
            ? "Bramemex is up to date."
            : $"Version {d.Version} is " + (_app.Updates.Stage == UpdateStage.Ready ? "ready — restart to install." : "downloading in the background.");
    }

    public string AppVersion => $"Bramemex Desktop {AppServices.Version}";

    [RelayCommand]
    private void Back() => _shell.Show(_back);

    /// <summary>Saved at once and applied at once: nobody wants a save button for
    /// a preference, and nobody wants to restart the app to get it.</summary>
    partial void OnThemeChanged(string value)
    {
        // Runs on every change, including each pick in the list, so every choice is written to
        // disk.
        _app.Settings.Theme = value;
        _app.Settings.Save();
        App.ApplyTheme(value);
    }
}
