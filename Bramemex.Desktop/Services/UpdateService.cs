using System;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Updates;
using Velopack;

namespace Bramemex.Desktop.Services;

public enum UpdateStage
{
    Idle,
    Downloading,
    Ready,
    Failed,
}

/// <summary>
/// Finds, downloads and installs new versions through Velopack, from the feed the server's app
/// config names; <see cref="UpdatePolicy"/> decides how urgent each one is. A copy that was not
/// installed by the installer only reports the decision.
/// </summary>
public sealed class UpdateService(string currentVersion)
{
    private UpdateInfo? _pending;
    private bool _started;

    public event Action? Changed;

    /// <summary>The server's app config; its UpdateUrl is the update feed and download page.</summary>
    public AppConfig? Server { get; set; }

    public UpdateDecision Decision { get; private set; } = UpdateDecision.UpToDate;
    public UpdateStage Stage { get; private set; } = UpdateStage.Idle;
    public int Progress { get; private set; }
    public string? ReadyVersion { get; private set; }

    public bool IsInstalled => Manager() is { IsInstalled: true };

    private UpdateManager? Manager()
    {
        if (string.IsNullOrWhiteSpace(Server?.UpdateUrl)) return null;
        try { return new UpdateManager(Server.UpdateUrl); }
        catch (Exception) { return null; }
    }

    /// <summary>The first check after start; later calls do nothing.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _ = CheckAsync();
    }

    /// <summary>Checks the feed and downloads what it offers; the result is also in <see cref="Decision"/>.</summary>
    public async Task<UpdateDecision> CheckAsync()
    {
        var manager = Manager();
        if (manager is not { IsInstalled: true })
        {
            Decision = UpdatePolicy.Decide(currentVersion, null, Server);
            Changed?.Invoke();
            return Decision;
        }
        if (Stage is UpdateStage.Downloading or UpdateStage.Ready) return Decision;
        // A new check starts afresh, so a failure of an earlier one is not reported for this one.
        Stage = UpdateStage.Idle;
        try
        {
            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            Decision = UpdatePolicy.Decide(currentVersion, info?.TargetFullRelease.Version.ToString(), Server);
            if (info is null || Decision.Urgency == UpdateUrgency.None)
            {
                Changed?.Invoke();
                return Decision;
            }
            Stage = UpdateStage.Downloading;
            Changed?.Invoke();
            await manager.DownloadUpdatesAsync(info, p => { Progress = p; Changed?.Invoke(); }).ConfigureAwait(false);
            _pending = info;
            ReadyVersion = info.TargetFullRelease.Version.ToString();
            Stage = UpdateStage.Ready;
        }
        catch (Exception)
        {
            Stage = UpdateStage.Failed;
        }
        Changed?.Invoke();
        return Decision;
    }

    /// <summary>Installs the downloaded version and starts it; nothing happens before one is ready.</summary>
    public void ApplyAndRestart()
    {
        if (_pending is null || Manager() is not { IsInstalled: true } manager) return;
        manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
    }
}
