using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Live;

namespace Bramemex.Desktop.Services;

/// <summary>
/// Keeps the open till in step with the server: the live stream pokes the profile watcher,
/// and every event reaches the screens on the UI thread.
/// </summary>
public sealed class LiveService(AppServices app)
{
    /// <summary>What the till listens for: anything that changes the shape of the till.</summary>
    private const string Topics = "settings,catalog,permissions";

    private RealtimeClient? _stream;
    private ConfigWatcher? _watcher;

    /// <summary>(now, before) when what the cashier sees has changed.</summary>
    public event Action<TillProfile, TillProfile>? ProfileChanged;
    public event Action<bool>? ConnectionChanged;
    public event Action<Exception>? Fatal;

    public async Task<TillProfile> LoadProfileAsync() =>
        TillProfile.From(await app.Api.MeAsync(), await app.Api.SettingsAsync());

    public void Start(TillProfile profile)
    {
        Stop();
        _watcher = new ConfigWatcher(async _ => await LoadProfileAsync());
        _watcher.Changed += (now, before) => Dispatcher.UIThread.Post(() => ProfileChanged?.Invoke(now, before));
        _watcher.Start(profile);

        _stream = new RealtimeClient(new ApiStreamSource(() => app.Api), Topics);
        _stream.EventReceived += _ => _watcher?.Poke();
        _stream.ConnectionChanged += up => Dispatcher.UIThread.Post(() => ConnectionChanged?.Invoke(up));
        _stream.Fatal += e => Dispatcher.UIThread.Post(() => Fatal?.Invoke(e));
        _stream.Start();
    }

    /// <summary>Re-reads the setup now instead of waiting for the stream.</summary>
    public void Refresh() => _ = _watcher?.CheckNowAsync();

    public void Stop()
    {
        _stream?.Dispose();
        _stream = null;
        _watcher?.Dispose();
        _watcher = null;
    }
}
