using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Auth;
using Bramemex.Core.Offline;
using Bramemex.Core.Printing;

namespace Bramemex.Desktop.Services;

/// <summary>The handful of services the screens share.</summary>
public sealed class AppServices
{
    /// <summary>This shop's name, for printed slips.</summary>
    public string BusinessName { get; set; } = "";

    public PrintingSettings Printing { get; set; } = new();

    /// <summary>The running build's version, from its assembly.</summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";

    public AppServices()
    {
        // Settings load first: the display, scanner, token store and server client below all read
        // from them.
        Settings = LocalSettings.Load();

        Customer = new CustomerDisplay(Settings);
        RestartScanner();
        Tokens = new FileTokenStore(LocalSettings.Folder);
        Api = CreateApi();
        Updates = new UpdateService(Version);
        Live = new LiveService(this);
    }

    public LocalSettings Settings { get; }
    public CustomerDisplay Customer { get; }
    public UpdateService Updates { get; }
    public LiveService Live { get; }

    /// <summary>The offline queue for the shop that is signed in. One file per shop, never shared.</summary>
    public SyncEngine? Sync { get; private set; }

    public PowerWatch? Power { get; set; }

    /// <summary>Who is signed in.</summary>
    public string? ActorId { get; set; }
    public string? ActorName { get; set; }

    /// <summary>Opens the offline queue for a tenant. Safe to call again when the tenant changes.</summary>
    public SyncEngine OpenSync(string tenantId)
    {
        // The queue file is named per tenant, so the same tenant keeps its open engine and store
        // instead of opening the file twice.
        if (Sync is not null && Sync.Store.Path.EndsWith($"offline-{tenantId}.db", StringComparison.Ordinal))
            return Sync;
        // The old store is disposed before the next tenant's file opens, so no two shops' queues
        // stay open together.
        Sync?.Store.Dispose();
        Sync = new SyncEngine(Api, new OfflineStore(LocalSettings.Folder, tenantId));
        return Sync;
    }

    /// <summary>Registers this PC on its branch and warehouse and marks it trusted.</summary>
    public async Task<Core.Api.Device> RegisterThisPcAsync(string warehouseId)
    {
        var me = Api.Me ?? throw new InvalidOperationException("Log in first.");
        // Without a current branch the first branch is used; an account with no branches fails
        // here.
        var device = await Api.RegisterDeviceAsync(Environment.MachineName, me.CurrentBranchId ?? me.Branches[0].Id,
                                                   warehouseId, Version).ConfigureAwait(false);
        // The saved ID is written only after trust succeeds, so a failed call leaves no
        // half-registered device on this PC.
        device = await Api.TrustDeviceAsync(device.Id).ConfigureAwait(false);
        Settings.DeviceId = device.Id;
        Settings.Save();
        Api.DeviceId = device.Id;
        return device;
    }

    /// <summary>
    /// Reads a setup file, <c>provision.json</c>, from the settings folder and deletes it.
    /// Its <c>session</c> signs the owner in. <b>Deleted, because it holds a token.</b>
    /// </summary>
    public bool ImportProvision()
    {
        var path = Path.Combine(LocalSettings.Folder, "provision.json");
        if (!File.Exists(path)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            // Without a string refresh token the file is ignored, though the finally block still
            // deletes it.
            if (!root.TryGetProperty("session", out var session) ||
                !session.TryGetProperty("refreshToken", out var refresh) ||
                refresh.ValueKind != JsonValueKind.String)
                return false;

            // The token is stored before the shop fields are read, so a file missing "me" still
            // signs in.
            Tokens.Save(refresh.GetString()!);

            // It names the shop, too.
            if (session.TryGetProperty("me", out var me) && me.TryGetProperty("tenant", out var tenant))
            {
                if (tenant.TryGetProperty("slug", out var slug)) Settings.LastBusiness = slug.GetString();
                if (tenant.TryGetProperty("id", out var id) && id.GetString() != Settings.LastTenantId)
                {
                    // Another shop: the device, warehouse and cashier remembered here were the old
                    // shop's, so this PC registers afresh with the new one.
                    Settings.LastTenantId = id.GetString();
                    Settings.DeviceId = Settings.WarehouseId = Settings.LastUserId = null;
                    Api.DeviceId = null;
                }
            }
            Settings.Save();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            // The file is deleted on every path, even when it could not be read, so a token never
            // stays on disk.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    public FileTokenStore Tokens { get; }
    public ApiClient Api { get; private set; }

    public ApiClient CreateApi()
    {
        // The URL in use is remembered so UseServer can skip rebuilding the client for the same
        // server.
        _apiUrl = Settings.ApiUrl;
        return new(new Uri(Settings.ApiUrl), Version, Tokens) { DeviceId = Settings.DeviceId };
    }

    public void UseServer(string url)
    {
        // The comparison ignores case, so the same server typed in different case keeps the
        // current client.
        if (string.Equals(url, _apiUrl, StringComparison.OrdinalIgnoreCase)) return;
        // Parsed first, so an address that is not a valid URL throws before it is kept or the old
        // client is disposed.
        _ = new Uri(url);
        Settings.ApiUrl = url;
        Api.Dispose();
        Api = CreateApi();
        // The queue moves to the new client but keeps its store, so queued offline sales are not
        // lost when the server changes.
        if (Sync is not null) Sync = new SyncEngine(Api, Sync.Store);
    }
    private string _apiUrl = "";

    /// <summary>The configured printer, or null when there is none.</summary>
    public IReceiptPrinter? Printer() => PrinterFactory.Open(Settings.Printer, LocalSettings.Folder);

    /// <summary>The kitchen printer - the receipt printer when no separate one is set.</summary>
    public IReceiptPrinter? KitchenPrinter() =>
        Settings.Kitchen.SameAsReceipt ? Printer() : PrinterFactory.Open(Settings.Kitchen, LocalSettings.Folder) ?? Printer();

    /// <summary>Codes read by a serial barcode scanner.</summary>
    public event Action<string>? Scanned;

    public void RestartScanner()
    {
        // The old port is released first, so reopening the same COM port does not fail because the
        // port is busy.
        StopScanner();
        var s = Settings.Scanner;
        if (s.Mode != "serial" || string.IsNullOrWhiteSpace(s.SerialPort)) return;
        try
        {
            var scanner = new SerialScanner(s.SerialPort, s.Baud);
            // Forwarded through this class's event, so subscribers stay attached when the scanner
            // is restarted.
            scanner.Scanned += code => Scanned?.Invoke(code);
            scanner.Open();
            _scanner = scanner;
        }
        catch (Exception)
        {
            // A scanner that is not plugged in yet must not stop the shop opening.
        }
    }

    public void StopScanner()
    {
        _scanner?.Dispose();
        _scanner = null;
    }

    private SerialScanner? _scanner;

    /// <summary>True when the cash drawer is wired to the receipt printer.</summary>
    public bool DrawerOnPrinter =>
        Settings.Drawer.Mode == "printer" && Settings.Printer.OpenDrawer;

    /// <summary>Opens the cash drawer without printing.</summary>
    public async Task OpenDrawerAsync()
    {
        var d = Settings.Drawer;
        switch (d.Mode)
        {
            case "serial":
                if (string.IsNullOrWhiteSpace(d.SerialPort)) throw new InvalidOperationException("Choose the cash drawer's COM port first.");
                // The kick bytes go raw to the drawer's own port, through the serial printer
                // class.
                await new SerialPrinter(d.SerialPort, d.Baud).PrintAsync(d.KickBytes()).ConfigureAwait(false);
                break;
            case "printer":
                if (Printer() is { } p) await p.PrintAsync(d.KickBytes()).ConfigureAwait(false);
                else throw new InvalidOperationException("Choose the receipt printer first: the drawer opens through it.");
                break;
            default:
                throw new InvalidOperationException("No cash drawer is set up on this PC.");
        }
    }

    /// <summary>How many copies of what, for this shop's printer.</summary>
    public PrintPlanner Planner() => new(Printing, Settings.Printer.Paper, Settings.Drawer.Pin == 1 ? 5 : 2);

    /// <summary>Sends each copy of a job to the printer; false when there was nothing to send.</summary>
    public static async Task<bool> SendAsync(IReceiptPrinter? printer, PrintJob? job)
    {
        // Returns false without printing when there is no printer, no job, or zero copies.
        if (printer is null || job is null || job.Copies == 0) return false;
        for (var i = 0; i < job.Copies; i++) await printer.PrintAsync(job.Bytes).ConfigureAwait(false);
        return true;
    }
    /// <summary>
    /// Prints a finished sale's receipt. <paramref name="cash"/> and <paramref name="duplicate"/>
    /// are set on the document before it is planned.
    /// </summary>
    public async Task PrintReceiptAsync(string saleId, bool paidInCash = false,
                                        PrintCash? cash = null, bool duplicate = false)
    {
        var printer = Printer();
        if (printer is null) return;
        var doc = await Api.PrintableAsync(saleId).ConfigureAwait(false);
        doc.Cash = cash;
        doc.Duplicate = duplicate;
        await SendAsync(printer, Planner().Receipt(doc, paidInCash, DrawerOnPrinter)).ConfigureAwait(false);
        // Runs after the receipt prints; for a drawer on the printer, the kick is already part of
        // the receipt job.
        await KickOwnDrawerAsync(paidInCash).ConfigureAwait(false);
    }

    /// <summary>Prints an advance-order slip.</summary>
    public async Task PrintOrderSlipAsync(string orderNumber, string customer, string readyOn,
                                          System.Collections.Generic.IEnumerable<string> items,
                                          decimal total, decimal advance)
    {
        var printer = Printer();
        if (printer is null) return;
        await SendAsync(printer, Planner().OrderSlip(BusinessName ?? "", orderNumber, customer,
                                                     readyOn, items, total, advance)).ConfigureAwait(false);
    }

    /// <summary>Prints a refund slip.</summary>
    public async Task PrintRefundAsync(string returnNumber, string? invoiceNumber,
                                       System.Collections.Generic.IEnumerable<string> items,
                                       decimal value, decimal refund)
    {
        var printer = Printer();
        if (printer is null) return;
        var job = Planner().Refund(BusinessName ?? "", returnNumber, invoiceNumber, items,
                                   value, refund, DrawerOnPrinter);
        if (job is not null) await SendAsync(printer, job).ConfigureAwait(false);
    }

    /// <summary>Prints a sale's delivery challan.</summary>
    public async Task PrintChallanAsync(string saleId)
    {
        var printer = Printer();
        if (printer is null) return;
        var doc = await Api.PrintableAsync(saleId).ConfigureAwait(false);
        await SendAsync(printer, Planner().Challan(doc)).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the drawer once cash is charged, when it is on its own serial port.
    /// </summary>
    private async Task KickOwnDrawerAsync(bool paidInCash)
    {
        // Only a cash sale with a drawer on its own serial port, the receipt setting and this PC's
        // "open on cash sales" switched on opens the drawer here.
        if (!paidInCash || Settings.Drawer.Mode != "serial" || !Printing.Receipt.OpenCashDrawer || !Settings.Printer.OpenDrawer) return;
        try { await OpenDrawerAsync().ConfigureAwait(false); }
        catch (Exception) { /* A sale that printed must not look failed over a drawer. */ }
    }

    /// <summary>Prints a receipt for a document already in hand.</summary>
    public async Task PrintAsync(PrintableInvoice doc, bool paidInCash = false)
    {
        await SendAsync(Printer(), Planner().Receipt(doc, paidInCash, DrawerOnPrinter)).ConfigureAwait(false);
        await KickOwnDrawerAsync(paidInCash).ConfigureAwait(false);
    }
}
