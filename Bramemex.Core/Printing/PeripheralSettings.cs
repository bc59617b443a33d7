using System.IO.Ports;
using System.Text;

namespace Bramemex.Core.Printing;

/// <summary>How the cash drawer is driven. Printer = through the receipt printer; Serial = its own RJ11/serial port.</summary>
public sealed class DrawerSettings
{
    public string Mode { get; set; } = "printer";
    public string? SerialPort { get; set; }
    public int Baud { get; set; } = 9600;
    public int Pin { get; set; }

    /// <summary>The standard ESC p m t1 t2 kick sequence.</summary>
    public byte[] KickBytes() => new byte[] { 0x1B, 0x70, (byte)(Pin == 1 ? 1 : 0), 25, 250 };
}

/// <summary>Barcode scanner wedge. Keyboard = it types as a keyboard; Serial = COM port streaming the code plus Enter.</summary>
public sealed class ScannerSettings
{
    public string Mode { get; set; } = "keyboard";
    public string? SerialPort { get; set; }
    public int Baud { get; set; } = 9600;
}

/// <summary>
/// A serial-port barcode scanner: each code arrives as ASCII text ended by CR/LF.
/// </summary>
public sealed class SerialScanner : IDisposable
{
    private readonly SerialPort _port;
    private readonly StringBuilder _buffer = new();

    public event Action<string>? Scanned;

    /// <summary>One code = the bytes up to CR/LF. Scanners append one after every scan.</summary>
    public SerialScanner(string port, int baud)
    {
        _port = new SerialPort(port, baud)
        {
            ReadTimeout = 500,
            Encoding = Encoding.ASCII,
        };
        // DataReceived fires on a port thread, so Read shares the buffer under a lock.
        _port.DataReceived += (_, _) => Read();
    }

    public void Open()
    {
        _port.Open();
    }

    private void Read()
    {
        try
        {
            var chunk = _port.ReadExisting();
            lock (_buffer)
            {
                foreach (var ch in chunk)
                {
                    // CR and LF both end a code; empty codes from a CRLF pair are dropped.
                    if (ch is '\r' or '\n')
                    {
                        var code = _buffer.ToString().Trim();
                        _buffer.Clear();
                        // Scanned is raised inside the lock, on the serial thread; a handler that
                        // throws costs its own code only, not the rest of the chunk.
                        try { if (code.Length > 0) Scanned?.Invoke(code); } catch (Exception) { }
                        continue;
                    }
                    // Other control characters are dropped, not kept in the code.
                    if (!char.IsControl(ch)) _buffer.Append(ch);
                }
            }
        }
        catch (Exception) { /* port unplugged mid-read — the next open recovers */ }
    }

    public void Dispose()
    {
        try { if (_port.IsOpen) _port.Close(); } catch (Exception) { }
        _port.Dispose();
    }
}

/// <summary>The customer-facing display.</summary>
public sealed class CustomerDisplaySettings
{
    public bool Enabled { get; set; }
    public string Welcome { get; set; } = "Welcome!";
    public int Screen { get; set; }
    public string? PolePort { get; set; }
    public int PoleBaud { get; set; } = 9600;
}

/// <summary>
/// The classic serial VFD protocol: clear, then line 1, a cursor move to line 2, then line 2.
/// Text is padded or cut to exactly 20 characters so the display never wraps onto a third line.
/// </summary>
public static class PoleDisplay
{
    public const int Width = 20;

    public static byte[] Frame(string top, string bottom)
    {
        var msg = new List<byte> { 0x1B, 0x40, 0x0C };               // init + clear
        msg.AddRange(Encoding.ASCII.GetBytes(Fit(top)));
        msg.AddRange(new byte[] { 0x1F, 0x24, 0x01, 0x02 });          // move to start of line 2
        msg.AddRange(Encoding.ASCII.GetBytes(Fit(bottom)));
        return msg.ToArray();
    }

    public static string Pair(string left, string right)
    {
        // When the right text leaves no room for one char plus a space, only the right text is
        // shown.
        var room = Width - right.Length - 1;
        if (room < 1) return Fit(right);
        var l = left.Length > room ? left.Substring(0, room) : left;
        // The padding makes the line exactly Width long: left "Total", right "250" gives 5 + 12 +
        // 3 = 20.
        return l + new string(' ', Width - l.Length - right.Length) + right;
    }

    private static string Fit(string s)
    {
        // the pole's font is plain ASCII; unknown glyphs would print as garbage bytes
        var clean = new string(s.Select(c => c < 0x20 || c > 0x7E ? '?' : c).ToArray());
        return clean.Length >= Width ? clean.Substring(0, Width) : clean.PadRight(Width);
    }

    /// <summary>Sends the frame on a background task.</summary>
    public static Task SendAsync(string port, int baud, byte[] frame) => Task.Run(() =>
    {
        // A new port is opened for each frame and closed afterwards; a busy port makes the task
        // fail.
        using var sp = new SerialPort(port, baud) { WriteTimeout = 2000 };
        sp.Open();
        sp.Write(frame, 0, frame.Length);
    });
}
