using System;
using System.IO;
using System.Text.Json;
using Bramemex.Core.Api;
using Bramemex.Core.Printing;

namespace Bramemex.Desktop.Services;

/// <summary>
/// This PC's own settings, kept as settings.json in <see cref="Folder"/>: which server, which
/// device and warehouse, who signed in last, the theme, and the hardware attached to this till.
/// </summary>
public sealed class LocalSettings
{
    /// <summary>
    /// Where this PC keeps its files (settings, session, offline queues, provision.json). The
    /// BRAMEMEX_DATA environment variable moves it.
    /// </summary>
    public static string Folder { get; set; } = DefaultFolder();

    private static string DefaultFolder()
    {
        var env = Environment.GetEnvironmentVariable("BRAMEMEX_DATA");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(root, "Bramemex");
    }

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string ApiUrl { get; set; } = "http://127.0.0.1:5080/api/v1/";
    public string? DeviceId { get; set; }
    public string? WarehouseId { get; set; }
    public string? LastBusiness { get; set; }
    public string? LastIdentifier { get; set; }
    public string? LastTenantId { get; set; }
    public string? LastUserId { get; set; }
    /// <summary>system | light | dark</summary>
    public string Theme { get; set; } = "system";

    public PrinterSettings Printer { get; set; } = new();
    public PrinterSettings Kitchen { get; set; } = new() { SameAsReceipt = true };
    public DrawerSettings Drawer { get; set; } = new();
    public ScannerSettings Scanner { get; set; } = new();
    public CustomerDisplaySettings CustomerDisplay { get; set; } = new();

    /// <summary>Reads the settings file; a missing or unreadable one gives the defaults.</summary>
    public static LocalSettings Load()
    {
        Directory.CreateDirectory(Folder);
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), ApiClient.Json) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException) { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ApiClient.Json));
    }
}
