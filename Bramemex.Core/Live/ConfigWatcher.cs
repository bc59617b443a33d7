using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bramemex.Core.Live
{
    /// <summary>
    /// Keeps the cashier's picture of the shop current: re-reads the tenant's
    /// profile whenever something changes and raises an event when what
    /// actually matters to the till — menu, modules, sell access, business
    /// name on the receipt — has changed.
    /// </summary>
    /// <remarks>
    /// Any change upstream pokes the watcher. A slow poll sits behind the
    /// pokes and catches anything they miss; the fresh read is the only basis
    /// for what gets shown.
    /// </remarks>
    public sealed class ConfigWatcher : IDisposable
    {
        private readonly Func<CancellationToken, Task<TillProfile>> _load;
        private readonly TimeSpan _debounce;
        private readonly TimeSpan _poll;

        private CancellationTokenSource? _pending;
        private Timer? _timer;
        /// <summary>
        /// This gate allows only one reload at a time; _again records that a poke arrived during
        /// one.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private bool _again;
        private readonly CancellationTokenSource _life = new CancellationTokenSource();

        public TillProfile? Current { get; private set; }

        /// <summary>Raised with (now, before) when the cashier-visible shape changes.</summary>
        public event Action<TillProfile, TillProfile>? Changed;

        public ConfigWatcher(
            Func<CancellationToken, Task<TillProfile>> load,
            TimeSpan? debounce = null,
            TimeSpan? poll = null)
        {
            this._load = load;
            this._debounce = debounce ?? TimeSpan.FromSeconds(1.5);
            this._poll = poll ?? TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Calling Start again replaces Current but never starts a second timer.
        /// </summary>
        public void Start(TillProfile initial)
        {
            Current = initial;
            if (_timer == null)
                _timer = new Timer(_ => Poke(TimeSpan.Zero), null, _poll, _poll);
        }

        /// <summary>
        /// Something upstream changed. Burst-guarded — a save that flips twenty
        /// settings sends a run of events, and a run ends in a single re-read.
        /// </summary>
        public void Poke() => Poke(_debounce);

        private void Poke(TimeSpan delay)
        {
            if (_life.IsCancellationRequested) return;

            var cts = new CancellationTokenSource();
            // Swapping before cancelling means a poke that races this one can never cancel the new
            // token.
            Interlocked.Exchange(ref _pending, cts)?.Cancel();

            // Each poke cancels the one before it, so only the last of a run
            // reaches the read, and whatever the shop looks like then is what
            // gets adopted.
            _ = Task.Delay(delay, cts.Token).ContinueWith(t =>
            {
                if (t.IsCanceled) return Task.CompletedTask;
                return CheckNowAsync();
            }, TaskScheduler.Default).Unwrap();
        }

        /// <summary>Re-reads the profile now. True when the cashier-visible shape changed.</summary>
        public async Task<bool> CheckNowAsync()
        {
            // One read at a time; a poke during a read asks for another pass.
            if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            {
                // The running read loops again, so a change made mid-read is still picked up.
                Volatile.Write(ref _again, true);
                return false;
            }

            var changed = false;
            try
            {
                do
                {
                    // The flag is cleared before the read, so a poke arriving during the load
                    // forces another pass.
                    Volatile.Write(ref _again, false);
                    var now = await _load(_life.Token).ConfigureAwait(false);
                    var before = Current;
                    if (before == null || !before.Equals(now))
                    {
                        Current = now;
                        // The first load only seeds Current; it raises no change event.
                        if (before != null)
                        {
                            changed = true;
                            Changed?.Invoke(now, before);
                        }
                    }
                } while (Volatile.Read(ref _again));
                return changed;
            }
            catch (Exception)
            {
                // A failed read keeps the old Current and swallows the error, leaving the poll to
                // try again.
                return changed;
            }
            finally
            {
                _gate.Release();
                // A poke that found the gate shut after the loop's last look asks for one more read.
                if (Volatile.Read(ref _again)) _ = CheckNowAsync();
            }
        }

        public void Dispose()
        {
            // Cancelling _life first makes any later Poke a no-op and aborts a load in flight.
            _life.Cancel();
            _pending?.Cancel();
            _timer?.Dispose();
        }
    }
}
