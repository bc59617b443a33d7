using System.IO.Ports;
using System.Net.Sockets;

namespace Bramemex.Core.Printing;

/// <summary>Sends a finished ESC/POS byte stream to a printer.</summary>
public interface IReceiptPrinter
{
    Task PrintAsync(byte[] data, CancellationToken ct = default);
}

/// <summary>Raw printing over TCP 9100 — the de-facto standard for Ethernet thermal printers.</summary>
public sealed class NetworkPrinter : IReceiptPrinter
{
    private readonly string _host;
    private readonly int _port;

    public NetworkPrinter(string host, int port = 9100)
    {
        _host = host;
        _port = port;
    }

    public async Task PrintAsync(byte[] data, CancellationToken ct = default)
    {
        using var client = new TcpClient();
        var connect = client.ConnectAsync(_host, _port);
        // The 5 s wait also ends on cancellation, which is reported as the same no-answer error.
        if (await Task.WhenAny(connect, Task.Delay(5000, ct)).ConfigureAwait(false) != connect)
            throw new IOException($"Printer {_host}:{_port} did not answer.");
        await connect.ConfigureAwait(false);

        using var stream = client.GetStream();
        await stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>Drops the bytes in a file — the "Print to file" testing option.</summary>
public sealed class FilePrinter : IReceiptPrinter
{
    private readonly string _path;

    public FilePrinter(string path) => _path = path;

    public Task PrintAsync(byte[] data, CancellationToken ct = default)
    {
        // Each print overwrites the previous file, so only the last job is kept.
        File.WriteAllBytes(_path, data);
        return Task.CompletedTask;
    }
}

/// <summary>
/// USB printers show up as a serial port on most drivers — no driver install, nothing to
/// configure in Windows beyond a COM number.
/// </summary>
public sealed class SerialPrinter : IReceiptPrinter
{
    private readonly string _port;
    private readonly int _baud;

    public SerialPrinter(string port, int baud = 9600)
    {
        _port = port;
        _baud = baud;
    }

    public static string[] Ports() => SerialPort.GetPortNames();

    public Task PrintAsync(byte[] data, CancellationToken ct = default) => Task.Run(() =>
    {
        // No handshake, so the printer cannot pause the sender; a write stuck for over 5 s throws.
        using var sp = new SerialPort(_port, _baud) { WriteTimeout = 5000, Handshake = Handshake.None };
        sp.Open();
        sp.Write(data, 0, data.Length);
        sp.BaseStream.Flush();
    }, ct);
}
