/*
 * Tests the settings, printer and device setup of a signed-in till. These cover the theme, the
 * update check, the back-office handoff, receipt and kitchen printers on the default target and on
 * a network address, the cash drawer, automatic receipts on cash sales, the customer display and
 * the forced update page. Printed output is read back through till.Printed and decoded as ASCII,
 * network printing is received on a local TcpListener, and browser launches are read through
 * OpenedAsync. Tests that change the theme or open windows undo that in finally blocks so later
 * tests start clean.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Bramemex.Desktop.Services;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;
using Xunit;

namespace Bramemex.Tests.Jobs;

/// <summary>Settings, printers and devices, updates (issue 10). Serial devices are checked by hand.</summary>
public class DevicesTests
{
    [AvaloniaFact]
    public async Task The_theme_is_saved_and_applied()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var settings = till.Open<SettingsViewModel>("settings");
        // The theme applies to the running Application at once and is saved. The finally puts it
        // back to system for later tests.
        try
        {
            settings.Theme = "dark";
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.Equal("dark", LocalSettings.Load().Theme);
        }
        finally { settings.Theme = "system"; }
    }

    [AvaloniaFact]
    public async Task Check_for_updates_says_plainly_that_this_copy_was_not_installed()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var settings = till.Open<SettingsViewModel>("settings");
        await settings.CheckUpdatesCommand.ExecuteAsync(null);
        // The check reports that this copy was not installed by the installer instead of failing.
        Assert.Contains("not installed with the Bramemex installer", settings.UpdateStatus);
    }

    [AvaloniaFact]
    public async Task The_back_office_opens_in_the_browser_through_a_handoff()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var settings = till.Open<SettingsViewModel>("settings");
        var opened = await OpenedAsync(() => settings.OpenBackOfficeCommand.ExecuteAsync(null));
        // The browser is sent to the API base with api/v1/ replaced by handoff/handoff_ followed
        // by the rest of the address, and BackOfficeText is empty afterwards.
        Assert.StartsWith(till.App.Settings.ApiUrl.Replace("api/v1/", "handoff/handoff_"), opened);
        Assert.Equal("", settings.BackOfficeText);
    }

    [AvaloniaFact]
    public async Task Settings_opens_printers_and_devices_and_sums_up_what_was_chosen()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var settings = till.Open<SettingsViewModel>("settings");
        var hw = OpenHardware(till, settings);
        // Choosing no drawer and going back returns to the same settings page. Its summary then
        // lists receipts, kitchen tickets and drawer on separate lines, and the mode is saved.
        hw.DrawerMode = hw.DrawerModes.Single(m => m.Key == "none");
        hw.BackCommand.Execute(null);
        Assert.Same(settings, till.Shell.Page);
        Assert.Contains("Receipts: Print to file (testing)\nKitchen tickets: the receipt printer\nCash drawer: none", settings.PrinterSummary);
        Assert.Equal("none", LocalSettings.Load().Drawer.Mode);
    }

    [AvaloniaFact]
    public async Task Test_prints_reach_the_receipt_printer_at_the_chosen_paper_width()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var hw = OpenHardware(till, till.Open<SettingsViewModel>("settings"));
        // At the thermal_58 width the test page's rule line is exactly 32 dashes, and no run of 33
        // appears.
        hw.Paper = "thermal_58";
        await hw.TestReceiptCommand.ExecuteAsync(null);
        Assert.Equal("Test page printed.", hw.ReceiptMessage);
        var text = Text(till.Printed());
        Assert.Contains("RECEIPT PRINTER", text);
        Assert.Contains(new string('-', 32) + "\n", text);
        Assert.DoesNotContain(new string('-', 33), text);

        // Kitchen tickets on the receipt printer: the kitchen test lands in the same file.
        Assert.True(hw.KitchenSame);
        await hw.TestKitchenCommand.ExecuteAsync(null);
        Assert.Equal("Test page printed.", hw.KitchenMessage);
        Assert.Contains("KITCHEN PRINTER (KOT)", Text(till.Printed()));
    }

    [AvaloniaFact]
    public async Task A_network_printer_added_by_address_prints_receipts_and_kitchen_tickets()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var hw = OpenHardware(till, till.Open<SettingsViewModel>("settings"));
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        hw.ManualHost = "127.0.0.1";
        hw.ManualPort = port.ToString();
        hw.AddManualCommand.Execute(null);
        // The manually added address shows up as the only found printer.
        var printer = Assert.Single(hw.Found);

        // Choosing a printer for receipts prints a test page on it. ReceiveAsync captures that one
        // connection.
        Assert.Contains("RECEIPT PRINTER", await ReceiveAsync(listener, hw.UseForReceiptCommand.ExecuteAsync(printer)));
        Assert.Equal("Test page printed.", hw.ReceiptMessage);
        Assert.Equal($"Network printer 127.0.0.1:{port}", hw.ReceiptLabel);
        Assert.Contains("KITCHEN PRINTER (KOT)", await ReceiveAsync(listener, hw.UseForKitchenCommand.ExecuteAsync(printer)));
        // Picking the network printer for kitchen tickets turns KitchenSame off, and both printer
        // choices are saved to LocalSettings.
        Assert.False(hw.KitchenSame);
        var saved = LocalSettings.Load();
        Assert.Equal(("network", "127.0.0.1", port), (saved.Printer.Kind, saved.Printer.Host, saved.Printer.Port));
        Assert.Equal(("network", false), (saved.Kitchen.Kind, saved.Kitchen.SameAsReceipt));

        // A printer that stops answering says so instead of failing silently.
        listener.Stop();
        await hw.TestReceiptCommand.ExecuteAsync(null);
        Assert.StartsWith("Printing failed: ", hw.ReceiptMessage);
    }

    [AvaloniaFact]
    public async Task The_drawer_test_kicks_through_the_printer_on_the_chosen_pin()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var hw = OpenHardware(till, till.Open<SettingsViewModel>("settings"));
        // The drawer test sends nothing but the kick sequence, so the whole output equals these
        // five bytes for the pin at DrawerPins[1].
        hw.DrawerPin = hw.DrawerPins[1];
        await hw.TestDrawerCommand.ExecuteAsync(null);
        Assert.Equal(new byte[] { 0x1B, 0x70, 1, 25, 250 }, till.Printed());
        Assert.StartsWith("Drawer signal sent.", hw.DrawerMessage);

        hw.DrawerMode = hw.DrawerModes.Single(m => m.Key == "none");
        await hw.TestDrawerCommand.ExecuteAsync(null);
        // With the mode set to none, the test sends nothing and reports that no drawer is set up.
        Assert.Equal("No cash drawer is set up on this PC.", hw.DrawerMessage);
    }

    [AvaloniaFact]
    public async Task Cash_sales_print_by_themselves_and_open_the_drawer_on_its_pin()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var hw = OpenHardware(till, till.Open<SettingsViewModel>("settings"));
        hw.DrawerPin = hw.DrawerPins[1];
        var pos = till.Open<PosViewModel>("sell");
        // These are the same bytes the drawer test sends. A cash sale's output ends with them when
        // the drawer opens on cash.
        var kick = new byte[] { 0x1B, 0x70, 1, 25, 250 };

        await SellRiceAsync(till, pos);
        Assert.Equal(kick, till.Printed()[^5..]);
        Assert.Contains("INV-000001", Text(till.Printed()));

        // With the drawer turned off for cash, the second receipt still prints but no longer ends
        // with the kick bytes.
        hw.OpenDrawerOnCash = false;
        await SellRiceAsync(till, pos);
        Assert.Contains("INV-000002", Text(till.Printed()));
        Assert.NotEqual(kick, till.Printed()[^5..]);

        // With auto print off, the third sale is stored but the printed output still holds the
        // second invoice.
        hw.AutoPrint = false;
        await SellRiceAsync(till, pos);
        lock (till.State.Gate) Assert.Equal(3, till.State.Shop.Sales.Count);
        Assert.Contains("INV-000002", Text(till.Printed()));
    }

    [AvaloniaFact]
    public async Task The_customer_display_shows_the_sample_bill_and_opens_with_the_till()
    {
        await using var till = await Till.OpenAsync();
        await till.SignInOwnerAsync();
        var hw = OpenHardware(till, till.Open<SettingsViewModel>("settings"));
        try
        {
            hw.Welcome = "Hello, customer";
            hw.TestDisplayCommand.Execute(null);
            var shown = Assert.Single(CustomerScreens());
            Assert.True(shown.IsBill);
            Assert.Equal(["Sample item", "Another item"], shown.Lines.Select(l => l.Name));
            Assert.Equal("৳300", shown.Total);
            await Till.Until(() => shown.IsPaid);
            Assert.Equal(("৳500", "৳200"), (shown.PaidText, shown.ChangeText));

            // Switched on for this PC, the customer screen opens again when the till does.
            await till.RestartAsync();
            Assert.IsType<PosViewModel>(till.Shell.Page);
            Assert.Contains(CustomerScreens(), s => s.IsWelcome && s.Welcome == "Hello, customer" && s != shown);
        }
        finally
        {
            // Closes every customer window so none outlives the test.
            foreach (var w in Desktop.Windows.OfType<CustomerDisplayWindow>().ToList()) w.Close();
        }
    }

    [AvaloniaFact]
    public async Task The_forced_update_page_opens_the_download_page()
    {
        await using var till = await Till.OpenAsync();
        // With the minimum above this build, the till restarts onto the forced update page. This
        // copy cannot update itself, so Retry opens UpdateUrl in the browser and Restart is off.
        till.State.MinVersion = "99.0.0";
        till.State.UpdateUrl = "http://127.0.0.1:1/download";
        await till.RestartAsync();
        var update = Assert.IsType<UpdateRequiredViewModel>(till.Shell.Page);
        Assert.Equal("This copy cannot update itself. Download the installer to continue.", update.Status);
        Assert.True(update.CanRetry);
        Assert.False(update.CanRestart);
        Assert.Equal("http://127.0.0.1:1/download", await OpenedAsync(() => { update.RetryCommand.Execute(null); return Task.CompletedTask; }));
    }

    /// <summary>
    /// The app's desktop lifetime, whose Windows list holds every open window.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>
    /// The view models behind all open customer display windows.
    /// </summary>
    private static IEnumerable<CustomerDisplayViewModel> CustomerScreens() =>
        Desktop.Windows.OfType<CustomerDisplayWindow>().Select(w => (CustomerDisplayViewModel)w.DataContext!);

    /// <summary>
    /// Opening printers and devices replaces the shell page, so the hardware view model is taken
    /// from it.
    /// </summary>
    private static HardwareViewModel OpenHardware(Till till, SettingsViewModel settings)
    {
        settings.OpenHardwareCommand.Execute(null);
        return Assert.IsType<HardwareViewModel>(till.Shell.Page);
    }

    /// <summary>
    /// ASCII gives one character per printed byte, which is enough for the headings and invoice
    /// numbers checked.
    /// </summary>
    private static string Text(byte[] bytes) => Encoding.ASCII.GetString(bytes);

    /// <summary>
    /// Sells one rice item with 100 received. It first waits for payment methods and synced items,
    /// then searches, adds the first hit and pays.
    /// </summary>
    private static async Task SellRiceAsync(Till till, PosViewModel pos)
    {
        await Till.Until(() => pos.Methods.Count > 0 && till.App.Sync!.Items.Count > 0);
        pos.Search = "rice";
        await Till.Until(() => pos.Results.Count > 0);
        pos.AddResultCommand.Execute(pos.Results[0]);
        pos.Received = "100";
        await pos.PayCommand.ExecuteAsync(null);
    }

    /// <summary>What one printer connection sent while <paramref name="printing"/> ran.</summary>
    private static async Task<string> ReceiveAsync(TcpListener listener, Task printing)
    {
        // Accepts the one connection the print opens and reads until that side closes it, then
        // awaits the print so any failure surfaces here.
        using var client = await listener.AcceptTcpClientAsync();
        var bytes = new MemoryStream();
        await client.GetStream().CopyToAsync(bytes);
        await printing;
        return Text(bytes.ToArray());
    }

    /// <summary>The address the program handed to the system's browser opener while <paramref name="act"/> ran.</summary>
    private static async Task<string> OpenedAsync(Func<Task> act)
    {
        // PATH is saved and restored in finally around Till.FakeBrowser, which returns the path of
        // the file the opened address is written to.
        var path = Environment.GetEnvironmentVariable("PATH");
        var opened = Till.FakeBrowser();
        try
        {
            await act();
            // The browser opener may finish after the command does, so the helper waits for the
            // file and expects exactly one address in it.
            await Till.Until(() => File.Exists(opened));
            return File.ReadAllLines(opened).Single();
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
