/*
 * Shows a blocking update screen that mirrors the shared update service's state. Each Changed
 * event is posted to the UI thread and re-runs Sync, which refreshes the title, message, progress,
 * button flags and status text. On construction it syncs once and starts a check unless an update
 * is already Ready. Ready starts the restart countdown, and Retry either opens the installer
 * address on a manual-only copy or checks again.
 */
using System;
using System.Diagnostics;
using Avalonia.Threading;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class UpdateRequiredViewModel : ViewModelBase
{
    private readonly AppServices _app;
    /// <summary>
    /// Ticks once a second; the handler below counts _seconds down and restarts at zero, so the
    /// program restarts ten seconds after the update is ready.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _seconds = 10;

    [ObservableProperty] private string _status = "Checking for the new version…";
    [ObservableProperty] private int _progress;
    [ObservableProperty] private bool _canRestart;
    [ObservableProperty] private bool _canRetry;
    [ObservableProperty] private bool _downloading;

    public UpdateRequiredViewModel(AppServices app)
    {
        _app = app;
        // Posted to the UI thread so that the bound properties Sync sets change on that thread.
        _app.Updates.Changed += () => Dispatcher.UIThread.Post(Sync);
        _countdown.Tick += (_, _) =>
        {
            // The status shows the count after the decrement, so the first tick reads 9 s.
            _seconds--;
            Status = $"Restarting in {_seconds} s…";
            if (_seconds <= 0) { _countdown.Stop(); Restart(); }
        };
        Sync();
        if (_app.Updates.Stage != UpdateStage.Ready) _ = _app.Updates.CheckAsync();
    }

    public string Title => _app.Updates.Decision.Version is null
        ? "Update required"
        : $"Update to Bramemex {_app.Updates.Decision.Version}";

    public string Message => (_app.Updates.Decision.Reason
                             ?? "This version of Bramemex is no longer supported.")
                            + " The update installs by itself — your sales, settings and offline orders are kept.";

    public string CurrentVersion => $"You have {AppServices.Version}";

    /// <summary>
    /// True when the update service reports this copy is not installed, so it cannot update itself.
    /// </summary>
    public bool ManualOnly => !_app.Updates.IsInstalled;
    public string? DownloadUrl => _app.Updates.Server?.UpdateUrl;

    private void Sync()
    {
        var updates = _app.Updates;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Message));
        Progress = updates.Progress;
        Downloading = updates.Stage == UpdateStage.Downloading;

        // Retry is offered after a failed download, or on a manual-only copy sitting Idle, where
        // it opens the download address.
        CanRetry = updates.Stage == UpdateStage.Failed || (ManualOnly && updates.Stage == UpdateStage.Idle);
        CanRestart = updates.Stage == UpdateStage.Ready;

        switch (updates.Stage)
        {
            case UpdateStage.Downloading:
                Status = $"Downloading… {updates.Progress}%";
                break;
            case UpdateStage.Ready:
                // The IsEnabled check stops repeated Changed events while Ready from rewriting the
                // status mid-countdown; _seconds is never reset.
                if (!_countdown.IsEnabled)
                {
                    Status = $"Ready. Restarting in {_seconds} s…";
                    _countdown.Start();
                }
                break;
            case UpdateStage.Failed:
                Status = "The download did not finish. Check the internet connection and try again.";
                break;
            // Covers Idle and any other stage.
            default:
                Status = ManualOnly
                    ? "This copy cannot update itself. Download the installer to continue."
                    : "Checking for the new version…";
                break;
        }
    }

    [RelayCommand]
    private void Restart()
    {
        _countdown.Stop();
        _app.Updates.ApplyAndRestart();
    }

    [RelayCommand]
    private void Retry()
    {
        // A manual-only copy with no download address falls through to a fresh check.
        if (ManualOnly && DownloadUrl is not null)
        {
            // A PC with no browser to hand the address to gets the address to type instead.
            try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
            catch (Exception) { Status = "Open " + DownloadUrl + " in a browser to download the installer."; }
        }
        else _ = _app.Updates.CheckAsync();
    }
}
