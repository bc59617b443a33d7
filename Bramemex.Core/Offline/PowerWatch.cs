using Bramemex.Core.Api;

namespace Bramemex.Core.Offline;

/// <summary>
/// What the machine reports about its own power, each tick. <see cref="OnMains"/> is
/// null when it can't be told; <see cref="HasBattery"/> says a battery exists and
/// <see cref="Battery"/> is its level when known.
/// </summary>
public sealed class PowerState
{
    public bool? OnMains { get; set; }
    public bool HasBattery { get; set; }
    public int? Battery { get; set; }
}

/// <summary>
/// Persisted in the kv table under "powerWatch", so open runs and the last-alive time survive a
/// restart.
/// </summary>
public sealed class PowerWatchState
{
    public string? AliveAt { get; set; }
    public string? OfflineSince { get; set; }
    public string? BatterySince { get; set; }
    public int? Battery { get; set; }

    /// <summary>True once the app exited cleanly through <see cref="PowerWatch.CleanExit"/>.</summary>
    public bool Clean { get; set; } = true;
}

/// <summary>
/// Watches for unclean shutdowns, power loss and network loss. Every tick records
/// when the app was last alive; the next launch compares that with the machine's
/// boot time and the clean-exit flag to report an unclean shutdown. Battery and
/// network runs are reported only once they have lasted at least <see cref="MinGap"/>,
/// as a pair of events carrying the run's start and end. Events are queued as
/// "device.status" commands in the outbox.
/// </summary>
public sealed class PowerWatch
{
    private static readonly TimeSpan MinGap = TimeSpan.FromMinutes(2);

    private readonly OfflineStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<PowerState> _power;
    private readonly Func<DateTimeOffset?> _bootTime;

    public PowerWatch(OfflineStore store, Func<DateTimeOffset> now, Func<PowerState> power,
        Func<DateTimeOffset?> bootTime)
    {
        _store = store;
        _now = now;
        _power = power;
        _bootTime = bootTime;
    }

    /// <summary>Missing state (a fresh install) reads as a clean exit — no report.</summary>
    private PowerWatchState Load() => _store.Get<PowerWatchState>("powerWatch") ?? new PowerWatchState();

    private void Save(PowerWatchState s) => _store.Set("powerWatch", s);

    private void Emit(string kind, DateTimeOffset at, DateTimeOffset? since = null, int? battery = null)
    {
        var payload = new Dictionary<string, object?> { ["kind"] = kind, ["at"] = at.ToUniversalTime().ToString("o") };
        if (since != null) payload["since"] = since.Value.ToUniversalTime().ToString("o");
        if (battery != null) payload["battery"] = battery.Value;
        _store.Enqueue(new SyncCommand
        {
            Id = SyncEngine.NewId(_now()),
            Type = "device.status",
            CreatedAt = _now().ToUniversalTime().ToString("o"),
            Payload = payload,
        });
    }

    /// <summary>At launch: report the previous session's ending if it wasn't a clean exit, then re-arm.</summary>
    public void Start()
    {
        var s = Load();
        var now = _now();

        // Only reported when a boot time is known and the machine booted after the
        // app was last alive; without it an unclean exit can't be told from an app crash.
        if (!s.Clean && s.AliveAt != null && DateTimeOffset.TryParse(s.AliveAt, out var aliveAt)
            && _bootTime() is { } boot && boot > aliveAt && now - aliveAt >= MinGap)
        {
            Emit("unclean_shutdown", now, since: aliveAt);
        }

        // Marked unclean at once, so a crash before CleanExit is seen at the next launch.
        s.Clean = false;
        s.AliveAt = now.ToString("o");
        Save(s);
        Tick();
    }

    /// <summary>Every tick: note that the app is alive, and note power appearing/dropping.</summary>
    public void Tick()
    {
        var s = Load();
        var now = _now();
        s.AliveAt = now.ToString("o");

        var p = _power();
        // The battery level is taken when the run on battery starts and reported with its start.
        if (p is { HasBattery: true })
        {
            // An unknown OnMains leaves any open run untouched, so one unreadable tick neither
            // starts nor ends a run.
            if (p.OnMains == false && s.BatterySince == null)
            {
                s.BatterySince = now.ToString("o");
                s.Battery = p.Battery;
            }
            else if (p.OnMains == true && s.BatterySince != null)
            {
                var lostAt = DateTimeOffset.Parse(s.BatterySince);
                // Runs shorter than MinGap are dropped silently; e.g. 90 seconds on battery
                // produces no events.
                if (now - lostAt >= MinGap)
                {
                    Emit("power_lost", lostAt, battery: s.Battery);
                    // Both events are queued together only when the run ends, so a run still open
                    // at shutdown is never reported.
                    Emit("power_restored", now);
                }
                s.BatterySince = null;
                s.Battery = null;
            }
        }

        Save(s);
    }

    /// <summary>Called with the current online state.</summary>
    public void Network(bool online)
    {
        var s = Load();
        var now = _now();
        if (!online && s.OfflineSince == null)
        {
            s.OfflineSince = now.ToString("o");
        }
        else if (online && s.OfflineSince != null)
        {
            var since = DateTimeOffset.Parse(s.OfflineSince);
            // Same rule as power: an outage shorter than two minutes leaves no trace.
            if (now - since >= MinGap)
            {
                Emit("offline", since);
                Emit("online", now);
            }
            s.OfflineSince = null;
        }
        Save(s);
    }

    /// <summary>Marks the exit as clean.</summary>
    public void CleanExit()
    {
        var s = Load();
        s.Clean = true;
        s.AliveAt = _now().ToString("o");
        Save(s);
    }
}
