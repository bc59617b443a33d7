using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// Logging in while the computer is offline. No password is needed — only a PIN each.
public sealed partial class OfflineLoginViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly int _maxAttempts;

    public OfflineLoginViewModel(AppServices app, MainWindowViewModel shell)
    {
        _app = app;
        _shell = shell;
        // Only people with a PIN who may use the till.
        foreach (var u in app.Sync?.Roster?.Users.Where(u => u.Pin != null && (u.IsOwner || u.Permissions.Contains("pos.access"))) ?? [])
        {
            Users.Add(u);
        }
        // Preselects the last person to log in here, or else the first on the list; stays null
        // only when nobody qualifies.
        SelectedUser = Users.FirstOrDefault(u => u.Id == app.Settings.LastUserId) ?? Users.FirstOrDefault();
        // Falls back to five tries when there is no roster or it gives no limit.
        _maxAttempts = app.Sync?.Roster?.MaxPinAttempts ?? 5;
        // The misses are counted by the shell, so a new PIN screen after "try to connect again"
        // stays locked.
        if (shell.PinMisses >= _maxAttempts) { _locked = true; _error = LockedText; }
    }

    public ObservableCollection<PosRosterUser> Users { get; } = new();

    /// At least one person can log in offline on this computer.
    public bool HasUsers => Users.Count > 0;

    [ObservableProperty] private PosRosterUser? _selectedUser;
    [ObservableProperty] private string? _pin;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _locked;

    [RelayCommand]
    private async Task UnlockAsync()
    {
        Error = null;
        // Once locked, every try returns here; only going online gets past it.
        if (Locked || SelectedUser is null || string.IsNullOrEmpty(Pin))
        {
            return;
        }
        var u = _app.Sync?.VerifyPin(SelectedUser.Id, Pin, System.DateTimeOffset.UtcNow);
        // Cleared before the result is looked at, so a wrong PIN also empties the box.
        Pin = null; // gone as soon as it is checked, and from the text box too.
        if (u is null)
        {
            _shell.PinMisses++;
            if (_shell.PinMisses >= _maxAttempts)
            {
                Locked = true;
                Error = LockedText;
            }
            else
            {
                // With five tries, the first miss shows "4 tries left".
                Error = $"Wrong PIN (or the offline list expired). {_maxAttempts - _shell.PinMisses} tries left.";
            }
            return;
        }
        _app.ActorId = u.Id;
        _app.ActorName = u.Name;
        await _shell.ShowPosAsync(true);
    }

    private const string LockedText = "Too many wrong PINs. Connect to the internet and log in with a password.";

    /// Also the way out of a wrong-PIN lockout, once the computer has internet again.
    [RelayCommand]
    private async Task RetryOnlineAsync()
    {
        Error = null;
        await _shell.StartAsync();
    }
}
