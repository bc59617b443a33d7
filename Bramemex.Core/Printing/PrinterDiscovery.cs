using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Bramemex.Core.Printing;

/// <summary>A printer we found, in a form the setup screen can offer directly.</summary>
public sealed class FoundPrinter
{
    public FoundPrinter(string kind, string label, string detail, PrinterSettings target)
    {
        Kind = kind;
        Label = label;
        Detail = detail;
        Target = target;
    }

    /// <summary>windows | serial | network</summary>
    public string Kind { get; }
    public string Label { get; }
    public string Detail { get; }

    /// <summary>The settings to apply when the cashier picks this one.</summary>
    public PrinterSettings Target { get; }

    public override string ToString() => $"{Label} — {Detail}";
}

/// <summary>
/// Builds whichever <see cref="IReceiptPrinter"/> the settings describe; returns null when
/// nothing usable is set up.
/// </summary>
public static class PrinterFactory
{
    /// <summary>
    /// Each kind needs its address field filled in; otherwise null, the same as "none" or an
    /// unknown kind.
    /// </summary>
    public static IReceiptPrinter? Open(PrinterSettings? p, string folder) => p?.Kind switch
    {
        "windows" when !string.IsNullOrWhiteSpace(p.Name) => new WindowsPrinter(p.Name!),
        "network" when !string.IsNullOrWhiteSpace(p.Host) => new NetworkPrinter(p.Host!, p.Port),
        "serial" when !string.IsNullOrWhiteSpace(p.SerialPort) => new SerialPrinter(p.SerialPort!, p.Baud),
        "file" => new FilePrinter(Path.Combine(folder, "last-receipt.bin")),
        _ => null,
    };

    /// <summary>One line for the Settings screen to show what's actually in use.</summary>
    public static string Describe(PrinterSettings? p) => p?.Kind switch
    {
        "windows" when !string.IsNullOrWhiteSpace(p.Name) => $"{p.Name} (Windows printer)",
        "network" when !string.IsNullOrWhiteSpace(p.Host) => $"Network printer {p.Host}" + (p.Port == 9100 ? "" : $":{p.Port}"),
        "serial" when !string.IsNullOrWhiteSpace(p.SerialPort) => $"USB/serial printer on {p.SerialPort}",
        "file" => "Print to file (testing)",
        _ => "Not set",
    };
}

/// <summary>Automatic printer discovery, so setup doesn't need IP addresses or COM ports typed in.</summary>
public static class HardwareScan
{
    /// <summary>
    /// Printers attached to this machine: every installed Windows printer plus every serial
    /// port (USB thermal printers that didn't install a driver show up here).
    /// </summary>
    public static IReadOnlyList<FoundPrinter> Local()
    {
        var found = new List<FoundPrinter>();

        // A failing spooler query drops only the Windows printers; serial ports are still listed.
        try
        {
            foreach (var name in WindowsPrinter.Installed())
                found.Add(new FoundPrinter("windows", name,
                    WindowsPrinter.LooksLikeReceiptPrinter(name) ? "Receipt printer installed in Windows" : "Installed in Windows",
                    new PrinterSettings { Kind = "windows", Name = name }));
        }
        catch (Exception) { /* spooler not running */ }

        foreach (var port in SafePorts())
            found.Add(new FoundPrinter("serial", port, "USB / serial port",
                new PrinterSettings { Kind = "serial", SerialPort = port }));

        return found;
    }

    /// <summary>
    /// The serial port names, de-duplicated and sorted (COM2 before COM10); an empty list
    /// when listing them fails.
    /// </summary>
    public static string[] SafePorts()
    {
        try
        {
            // Sorting by length first keeps COM numbers in order: COM2 before COM10.
            return System.IO.Ports.SerialPort.GetPortNames()
                .Distinct()
                .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Every device on the network that answers on the raw-print port (9100) — how thermal
    /// printers announce themselves. Scans each active local /24, so "add a network printer"
    /// becomes a list to pick from instead of IP addresses to type.
    /// </summary>
    public static async Task<IReadOnlyList<FoundPrinter>> NetworkAsync(
        Action<FoundPrinter>? onFound = null, int port = 9100, CancellationToken ct = default)
    {
        var found = new List<FoundPrinter>();
        var gate = new object();

        var prefixes = LocalPrefixes();
        var targets = new List<IPAddress>();
        foreach (var p in prefixes)
            for (var h = 1; h < 255; h++)
                targets.Add(IPAddress.Parse(p + h));

        // Bounded concurrency: hosts are probed in batches instead of opening hundreds of
        // sockets at once.
        const int batch = 64;
        for (var start = 0; start < targets.Count; start += batch)
        {
            // Cancellation is checked between batches only; a running batch completes first.
            ct.ThrowIfCancellationRequested();
            await Task.WhenAll(targets.Skip(start).Take(batch).Select(async ip =>
            {
                if (!await AnswersAsync(ip, port, timeoutMs: 400).ConfigureAwait(false)) return;
                var label = $"Network printer {ip}";
                var p = new FoundPrinter("network", label, $"{ip}:{port}",
                    new PrinterSettings { Kind = "network", Host = ip!.ToString(), Port = port });
                // Probes finish on several threads, so adding to the shared list is locked;
                // onFound runs outside the lock, possibly on any thread.
                lock (gate) found.Add(p);
                onFound?.Invoke(p);
            })).ConfigureAwait(false);
        }
        return found;
    }

    /// <summary>The /24 prefixes ("192.168.1.") this machine is currently on.</summary>
    public static IReadOnlyList<string> LocalPrefixes()
    {
        var prefixes = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = addr.Address.GetAddressBytes();
                    // 169.254.x.x is link-local, assigned when DHCP fails.
                    if (b[0] == 169 && b[1] == 254) continue;          // link-local, no printers here
                    var prefix = $"{b[0]}.{b[1]}.{b[2]}.";
                    if (!prefixes.Contains(prefix)) prefixes.Add(prefix);
                }
            }
        }
        catch (NetworkInformationException) { /* no usable interfaces */ }
        return prefixes;
    }

    /// <summary>True if the host opens the TCP port within the timeout.</summary>
    public static async Task<bool> AnswersAsync(IPAddress ip, int port, int timeoutMs)
    {
        using var client = new TcpClient();
        try
        {
            var connect = client.ConnectAsync(ip, port);
            // A timed-out connect is not awaited further; disposing the client ends it.
            if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) != connect) return false;
            await connect.ConfigureAwait(false);
            return client.Connected;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
