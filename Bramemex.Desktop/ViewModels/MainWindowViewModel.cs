using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Threading;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Updates;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly DispatcherTimer _toastTimer = new()
    { Interval = TimeSpan.FromSeconds(6) };

    /// <summary>Silences the selection handler while we move the highlight between rows.</summary>
    private bool _navigating;

    /// <summary>Wrong offline PINs since the last sign-in; kept here so a new PIN screen does not
    /// start the count again.</summary>
    internal int PinMisses;

    public MainWindowViewModel(AppServices app)
    {
        _app = app;
        _page = new LoginViewModel(app, this);

        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast = null; };

        _app.Live.ProfileChanged += OnSetupChanged;
        _app.Live.ConnectionChanged += up => Online = up;
        _app.Live.Fatal += HandleFatal;

        // The updater raises this from a worker thread the moment the newest version is
        // staged. Everything on the shell that reflects the update state re-reads it.
        _app.Updates.Changed += () => Dispatcher.UIThread.Post(OnUpdateChanged);
    }

    [ObservableProperty] private ViewModelBase _page;
    [ObservableProperty] private string? _banner;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private bool _online = true;
    [ObservableProperty] private NavItem? _selectedNav;
    [ObservableProperty] private PosViewModel? _pos;
    [ObservableProperty] private TillProfile? _profile;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private string? _updateText;
    [ObservableProperty] private bool _updateReady;

    partial void OnSelectedNavChanged(NavItem? value)
    {
        if (!_navigating && value != null) Navigate(value.Key);
    }

    partial void OnProfileChanged(TillProfile? value) => OnPropertyChanged(nameof(BusinessLabel));

    public ObservableCollection<NavItem> Nav { get; } = new();

    public string Title => "Bramemex " + AppServices.Version;

    /// <summary>The version, for the corner of the window — where the customer looks to see
    /// what they are running, and where support asks about it.</summary>
    public string AppVersion => "v" + AppServices.Version;

    public string UserName => _app.ActorName ?? "";

    public string UserInitials
    {
        get
        {
            var parts = (_app.ActorName ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "B" : string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
        }
    }

    public string BusinessLabel => Profile?.BusinessLabel ?? "Offline till";

    // ---------------------------------------------------------------- startup

    public async Task StartAsync()
    {
        // A provision file, when there is one, stores a new session for this till and may move it
        // to another tenant. It is read before trying to resume anything.
        var provisioned = _app.ImportProvision();

        try
        {
            var config = await _app.Api.AppConfigAsync(AppServices.Version);
            _app.Updates.Server = config;
            _app.Updates.Start();

            if (UpdatePolicy.Decide(AppServices.Version, null, config).Urgency == UpdateUrgency.Mandatory)
            {
                ShowForcedUpdate();
                return;
            }
            Banner = config.Maintenance?.Message;

            // The config call above succeeded, so a failed resume leaves the login page from the
            // constructor in place; a stored session the server refused says so.
            var hadSession = _app.Tokens.Load() is not null;
            if (await _app.Api.ResumeAsync())
            {
                // Only a till that was just provisioned and holds no device id registers itself,
                // and only once the session is back.
                if (provisioned && _app.Settings.DeviceId == null)
                    await TryRegisterThisPcAsync();
                await ShowPosAsync();
            }
            else if (hadSession) ShowLogin("Your session ended. Please log in again.");
        }
        catch (UpgradeRequiredException) { ShowForcedUpdate(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // No server, but the updater is on its own schedule and works without it.
            _app.Updates.Start();

            // A till that has gone home can still open. Worth trying even when we remember a
            // user: the first thing they do on a fresh install is type a PIN.
            if (_app.Settings.LastTenantId is { } tenant && _app.OpenSync(tenant).Roster != null)
                Page = new OfflineLoginViewModel(_app, this);
            else
                Banner = e is TaskCanceledException
                    ? "Bramemex is not answering right now. Try again in a moment."
                    : "No internet connection. Check the network and try again.";
        }
        // Any other refusal from the server is shown, instead of escaping to the caller's command.
        catch (ApiException e) { Banner = e.Message; }
    }

    /// <summary>A provisioned till has the tenant's session but is not yet registered as a device,
    /// which is what lets it work without internet. It registers itself here.</summary>
    private async Task TryRegisterThisPcAsync()
    {
        // A rejected registration does not stop the till from opening; the person is told what to
        // ask for instead.
        try { await _app.RegisterThisPcAsync(_app.Settings.WarehouseId); }
        catch (ApiException) { ShowToast("Ask the owner to trust this PC in Settings → Devices to sell offline."); }
    }

    public async Task ShowPosAsync(bool offline = false)
    {
        TillProfile? profile = null;
        PinMisses = 0;

        if (!offline)
        {
            if (_app.Api.Me is { } me)
            {
                _app.Settings.LastTenantId = me.Tenant.Id;
                _app.Settings.LastUserId = me.User.Id;
                _app.Settings.Save();

                // The offline queue for this shop opens here; OpenSync keeps it when it is
                // already open.
                _app.OpenSync(me.Tenant.Id);

                _app.ActorId = me.User.Id;
                _app.ActorName = $"{me.User.FirstName} {me.User.LastName}".Trim();
            }

            try
            {
                profile = await _app.Live.LoadProfileAsync();
                _app.Live.Start(profile);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // With no profile loaded the till still opens, on the offline rail with only Sell,
                // Sales and Settings.
                offline = true;
            }
            catch (ApiException e) when (e is SessionExpiredException or UpgradeRequiredException)
            {
                // An expired session or a superseded client ends sign-in here, before any till
                // state is built.
                HandleFatal(e);
                return;
            }
            // Cleared even when the profile load failed, so a maintenance message from startup
            // does not stay up once the till is open.
            Banner = null;
        }

        Profile = profile;
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserInitials));

        // Pos must be set before Navigate runs, because Navigate returns early while Pos is null.
        var pos = new PosViewModel(_app, this) { Offline = offline };
        Pos = pos;
        IsSignedIn = true;

        // The side rail is built from what the signed-in user may use, not from a fixed list.
        BuildNav(profile, offline);

        // The counter loads before the first page is chosen, so every page built by Navigate finds
        // it ready.
        await pos.LoadAsync();

        // The customer screen opens with the till when it is switched on for this PC.
        _app.Customer.Apply();

        // A "tables" business opens on its floor plan; everyone else opens on the counter.
        Navigate(profile is { TablesFirst: true } && !offline ? "tables" : "sell");
    }

    /// <summary>The rail lists only what the till's profile and this person's permissions add up
    /// to. A shop that never took an order does not get an Orders entry; a clerk whose role has
    /// no settings rights does not get a Staff entry. Sales and Settings always exist.</summary>
    private void BuildNav(TillProfile? p, bool offline)
    {
        // Keeps the current key so the same entry is re-selected after the rebuild; if it is gone,
        // the selection becomes null.
        var keep = SelectedNav?.Key;
        // Clearing and re-selecting would otherwise fire the selection handler and open pages in
        // the middle of the rebuild.
        _navigating = true;
        Nav.Clear();

        // With no profile, selling is allowed, so an offline till still opens on the counter.
        if (p == null || p.CanSell)
            Nav.Add(new NavItem("sell", "Sell", "IconSell"));
        if (p is { Tables: true } && !offline)
            Nav.Add(new NavItem("tables", "Tables", "IconTables"));
        Nav.Add(new NavItem("sales", "Sales", "IconSales"));
        if (!offline && (p == null || p.CanSell))
            Nav.Add(new NavItem("register", "Register", "IconRegister"));
        if (!offline && p != null &&
            (p.Offers("reports", "dashboard.view", "reports.view", "reports.tax", "reports.stock")
             || p.Offers("pos", "pos.view_register")))
            Nav.Add(new NavItem("reports", "Reports", "IconChart"));
        if (!offline && p != null && p.Offers("products", "products.view"))
            Nav.Add(new NavItem("products", "Products", "IconBox"));
        if (!offline && p != null && p.Offers("inventory", "inventory.view"))
            Nav.Add(new NavItem("stock", "Stock", "IconStock"));
        // Serial lookup also needs stock rights, so it never shows without a Stock entry beside
        // it.
        if (!offline && p != null && p.Offers("inventory", "inventory.view") && p.Serials)
            Nav.Add(new NavItem("serials", "IMEI", "IconSearch"));
        if (!offline && p != null && p.Can("sales.orders") && p.TakesOrders)
            Nav.Add(new NavItem("orders", "Orders", "IconTruck"));
        if (!offline && p != null && p.Offers("memberships", "memberships.checkin", "memberships.manage"))
            Nav.Add(new NavItem("packages", "Packages", "IconCheck"));
        if (!offline && p != null && p.Offers("contacts", "contacts.customers.view", "contacts.suppliers.view"))
            Nav.Add(new NavItem("contacts", "People", "IconUsers"));
        if (!offline && p != null && p.Offers("purchases", "purchases.view", "purchases.create"))
            Nav.Add(new NavItem("purchases", "Purchases", "IconTruck"));
        if (!offline && p != null && p.Offers("expenses", "expenses.view", "expenses.create"))
            Nav.Add(new NavItem("expenses", "Expenses", "IconWallet"));
        if (!offline && p != null && MoneyViewModel.Offered(p))
            Nav.Add(new NavItem("money", "Money", "IconBank"));
        if (!offline && p != null && HrViewModel.Offered(p))
            Nav.Add(new NavItem("hr", "HR", "IconBriefcase"));
        if (!offline && p != null && (p.Can("settings.users") || p.Can("settings.roles")))
            Nav.Add(new NavItem("staff", "Staff", "IconShield"));
        if (!offline && p != null && p.CanEditBusiness)
            Nav.Add(new NavItem("business", "Business", "IconStore"));
        Nav.Add(new NavItem("settings", "Settings", "IconSettings"));

        // Reset while still guarded, so restoring the old entry does not open its page a second
        // time.
        SelectedNav = Nav.FirstOrDefault(n => n.Key == keep);
        _navigating = false;
    }

    public void Navigate(string key)
    {
        if (Pos == null) return;
        // An unknown key or a missing rail entry falls back to the first entry, which is Sell
        // whenever selling is allowed.
        var item = Nav.FirstOrDefault(n => n.Key == key) ?? Nav.FirstOrDefault();
        if (item == null) return;

        // The handler is silenced because Navigate picks the page itself below; otherwise it would
        // navigate twice.
        _navigating = true;
        SelectedNav = item;
        _navigating = false;

        switch (item.Key)
        {
            // Pages are loaded without awaiting, so the new page shows at once and fills in as its
            // data arrives.
            case "tables":    { var v = new RestaurantViewModel(_app, this, Pos);     Page = v; _ = v.LoadAsync(); break; }
            case "sales":     { var v = new HistoryViewModel(_app, this, Pos);        Page = v; _ = v.LoadAsync(); break; }
            case "register":  { var v = new CloseRegisterViewModel(_app, this, Pos);  Page = v; _ = v.LoadAsync(); break; }
            case "products":  { var v = new ProductsViewModel(_app, this, Profile, Pos.Money);   Page = v; _ = v.LoadAsync(); break; }
            case "serials":   Page = new SerialsViewModel(_app); break;
            case "packages":  Page = new PackageViewModel(_app); break;
            case "stock":     { var v = new StockViewModel(_app, this, Profile, Pos.Money);      Page = v; _ = v.LoadAsync(); break; }
            case "orders":    { var v = new OrdersViewModel(_app, Pos);               Page = v; _ = v.LoadAsync(); break; }
            case "contacts":  { var v = new ContactsViewModel(_app, this, Profile, Pos.Money);   Page = v; _ = v.LoadAsync(); break; }
            case "purchases": { var v = new PurchasesViewModel(_app, this, Profile, Pos.Money);  Page = v; _ = v.LoadAsync(); break; }
            case "expenses":  { var v = new ExpensesViewModel(_app, this, Profile, Pos.Money);   Page = v; _ = v.LoadAsync(); break; }
            case "reports":   { var v = new ReportsViewModel(_app, this, Profile, Pos.Money);    Page = v; _ = v.LoadAsync(); break; }
            case "money":     { var v = new MoneyViewModel(_app, this, Profile, Pos.Money);      Page = v; _ = v.LoadAsync(); break; }
            case "hr":        { var v = new HrViewModel(_app, this, Profile);        Page = v; _ = v.LoadAsync(); break; }
            case "staff":     { var v = new StaffViewModel(_app, this, Profile);      Page = v; _ = v.LoadAsync(); break; }
            case "business":  { var v = new BusinessViewModel(_app, this);            Page = v; _ = v.LoadAsync(); break; }
            case "settings":  Page = new SettingsViewModel(_app, this, Pos); break;
            // Any key not listed, including "sell", shows the counter itself.
            default:          Page = Pos; Pos.FocusSearch(); break;
        }
    }

    /// <summary>The business settings, taxes, receipt branding or a catalogue change arrived over
    /// the wire. Rebuild everything that shaped the till from that alone: the side rail, the
    /// printed header, and the local copy that lets it open with the network off.</summary>
    private async void OnSetupChanged(TillProfile now, TillProfile before)
    {
        // A push that arrives after logout or before the till opens is dropped.
        if (!IsSignedIn || Pos == null) return;

        Profile = now;
        // Read after Profile is set but before the rail is rebuilt, so it still holds the entry
        // the person was on.
        var wasOn = SelectedNav?.Key;
        BuildNav(now, Pos.Offline);
        ShowToast(now.DescribeChangeFrom(before));

        await Pos.ReloadSetupAsync();

        // If the rebuild lost the selection, the key from before the push is checked against the
        // new rail.
        var on = SelectedNav?.Key ?? wasOn;
        // The current screen was removed by the new rights or settings, so the till moves to its
        // home screen.
        if (!Nav.Any(n => n.Key == on))
            Navigate(now.TablesFirst ? "tables" : "sell");
        else if (now.TablesFirst != before.TablesFirst && Page == Pos && Pos.CartIsEmpty)
            // The counter is on screen and empty: the till moves to the home screen the switch names.
            Navigate(now.TablesFirst ? "tables" : "sell");
        else
            // Same screen, opened again so the list underneath it reloads with the new profile.
            Navigate(on!);
    }

    /// <summary>Pull the business settings now rather than waiting for the server to push them —
    /// the last good copy is opened either way, so this never leaves the till worse off.</summary>
    [RelayCommand]
    private void RefreshSetup()
    {
        _app.Live.Refresh();
        // Not awaited, so the command returns at once while the sync runs in the background.
        Pos?.BackgroundSyncAsync();
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // A till that is open goes through the counter's logout; otherwise it goes straight to the
        // login page.
        if (Pos != null) await Pos.LogoutAsync();
        else ShowLogin();
    }

    private void OnUpdateChanged()
    {
        var u = _app.Updates;

        // A required update is handled before the banner text, so it replaces the page instead of
        // adding a notice.
        if (u.Decision.Urgency == UpdateUrgency.Mandatory)
        {
            // The whole client is superseded; nothing the person is holding is worth more
            // than the client that can be supported.
            if (Page is not UpdateRequiredViewModel)
                ShowForcedUpdate();
            return;
        }

        UpdateReady = u.Stage == UpdateStage.Ready;
        // The text stays empty while nothing is offered; Ready wins over Downloading, which wins
        // over simply available.
        UpdateText = u.Decision.Urgency == UpdateUrgency.None ? null
            : u.Stage == UpdateStage.Ready ? $"Update {u.ReadyVersion} ready"
            : u.Stage == UpdateStage.Downloading ? $"Downloading update… {u.Progress}%"
            : $"Update {u.Decision.Version} available";
    }

    private void ShowForcedUpdate()
    {
        // Live updates stop first, so a pushed settings change cannot rebuild the till behind the
        // update page.
        _app.Live.Stop();
        IsSignedIn = false;
        // One update page at a time, so only one countdown restarts the program.
        if (Page is not UpdateRequiredViewModel) Page = new UpdateRequiredViewModel(_app);
    }

    [RelayCommand]
    private void InstallUpdate() => _app.Updates.ApplyAndRestart();

    public void ShowToast(string message)
    {
        Toast = message;
        // Stopping and starting again restarts the six-second count, so each new toast gets its
        // full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    [RelayCommand]
    private void DismissToast() => Toast = null;

    public void ShowLogin(string? message = null)
    {
        _app.Live.Stop();
        IsSignedIn = false;
        // Clearing Pos makes Navigate do nothing until the next sign-in builds a new counter.
        Pos = null;
        Profile = null;
        Page = new LoginViewModel(_app, this) { Error = message };
    }

    public void ShowSettings(ViewModelBase back) => Navigate("settings");

    public void Show(ViewModelBase page)
    {
        // The counter goes through Navigate so the rail highlight follows it; any other page is
        // shown as it is.
        if (page == Pos) Navigate("sell"); else Page = page;
    }

    public void HandleFatal(Exception e)
    {
        // Any other exception is ignored here.
        if (e is SessionExpiredException)
            ShowLogin("Your session ended. Please log in again.");
        else if (e is UpgradeRequiredException)
            ShowForcedUpdate();
    }
}
