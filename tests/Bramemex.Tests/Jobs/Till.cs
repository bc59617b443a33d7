using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Bramemex.Desktop;
using Bramemex.Desktop.Services;
using Bramemex.Desktop.ViewModels;
using Bramemex.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Bramemex.Tests.Jobs.Till))]
// The program keeps its settings folder in one static place, so the job tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bramemex.Tests.Jobs;

/// <summary>
/// The program as it runs at a till: the stand-in server in-process on a free loopback port,
/// AppServices with its settings folder in a temp directory (receipts to a file), and the shell.
/// </summary>
public sealed class Till : IAsyncDisposable
{
    /// <summary>
    /// The test session's app, started as the program starts it (a desktop lifetime), with its
    /// settings folder in a temp directory and its server the in-process stand-in.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp()
    {
        var server = StandIn.Create("http://127.0.0.1:0");
        server.StartAsync().GetAwaiter().GetResult();
        LocalSettings.Folder = Directory.CreateTempSubdirectory("bramemex-").FullName;
        new LocalSettings { ApiUrl = StandIn.ApiUrl(server) }.Save();
        var builder = Avalonia.AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The headless session starts the app without a lifetime; the program's own start needs
        // the desktop one, which the builder hands to the app before it initializes.
        typeof(Avalonia.AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    public required WebApplication Server { get; init; }
    public required ServerState State { get; init; }
    public AppServices App { get; private set; } = null!;
    public MainWindowViewModel Shell { get; private set; } = null!;
    public required string Folder { get; init; }

    public static async Task<Till> OpenAsync()
    {
        var server = StandIn.Create("http://127.0.0.1:0");
        await server.StartAsync();
        var till = new Till { Server = server, State = StandIn.State(server), Folder = Directory.CreateTempSubdirectory("bramemex-").FullName };
        LocalSettings.Folder = till.Folder;
        var settings = new LocalSettings { ApiUrl = StandIn.ApiUrl(server) };
        settings.Printer.Kind = "file";
        settings.Save();
        await till.RestartAsync();
        return till;
    }

    /// <summary>Starts the program again on the same folder, as after closing it.</summary>
    public async Task RestartAsync()
    {
        App?.Live.Stop();
        App = new AppServices();
        Shell = new MainWindowViewModel(App);
        await Shell.StartAsync();
    }

    public async Task<LoginViewModel> SignInAsync(string identifier, string password, string? business = null)
    {
        var login = Assert.IsType<LoginViewModel>(Shell.Page);
        login.Identifier = identifier;
        login.Password = password;
        if (business is not null) { login.ShowBusiness = true; login.Business = business; }
        await login.LoginCommand.ExecuteAsync(null);
        return login;
    }

    public Task<LoginViewModel> SignInOwnerAsync() => SignInAsync("owner@shop.test", "owner123");

    /// <summary>The page the rail opens for <paramref name="key"/>.</summary>
    public T Open<T>(string key) where T : class
    {
        Shell.Navigate(key);
        return Assert.IsType<T>(Shell.Page);
    }

    /// <summary>Lets the UI thread run until <paramref name="done"/> holds (10 s at most).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }

    /// <summary>Sells the scanned codes at the counter (a tracked phone gets IMEI-1); returns the number.</summary>
    public async Task<string> SellAsync(string[] codes, bool offline = false, string method = "Cash", string? customer = null, string? discount = null)
    {
        var pos = Open<PosViewModel>("sell");
        await Till.Until(() => pos.Methods.Count > 0);
        foreach (var code in codes)
        {
            pos.Search = code;
            await pos.SubmitSearchCommand.ExecuteAsync(null);
            if (pos.AsksSerial) { pos.SerialText = "IMEI-1"; pos.ConfirmSerialCommand.Execute(null); }
            if (pos.AsksUnit) pos.PickUnitCommand.Execute(pos.UnitChoices[^1]);
        }
        pos.OrderDiscountText = discount;
        pos.SelectedMethod = pos.Methods.First(m => m.Name == method);
        if (customer is not null)
        {
            await Till.Until(() => { pos.OpenCustomersCommand.Execute(null); return pos.CustomerResults.Any(c => c.Name == customer); });
            pos.PickCustomerCommand.Execute(pos.CustomerResults.First(c => c.Name == customer));
            pos.PutOnDueCommand.Execute(null);
        }
        pos.Offline = offline;
        await pos.PayCommand.ExecuteAsync(null);
        pos.Offline = false;
        Assert.False(pos.StatusIsError, pos.Status);
        return pos.Status!.Split(' ')[0];
    }

    /// <summary>An xdg-open first on PATH that adds each address it is asked to open to the returned file.</summary>
    public static string FakeBrowser()
    {
        var dir = Directory.CreateTempSubdirectory("browser-").FullName;
        var log = Path.Combine(dir, "opened");
        var script = Path.Combine(dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\n{{ cat '{log}' 2>/dev/null; echo \"$1\"; }} > '{log}.tmp' && mv '{log}.tmp' '{log}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    /// <summary>What the file printer last received.</summary>
    public byte[] Printed() => File.ReadAllBytes(Path.Combine(Folder, "last-receipt.bin"));

    public async ValueTask DisposeAsync()
    {
        App.Live.Stop();
        // The app outlives each test: a customer screen this till opened closes with it.
        App.Settings.CustomerDisplay.Enabled = false;
        App.Customer.Apply();
        App.Sync?.Store.Dispose();
        await Server.StopAsync();
        await Server.DisposeAsync();
    }
}
