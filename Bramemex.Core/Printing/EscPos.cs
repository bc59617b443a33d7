/*
 * Builds one ESC/POS byte stream by appending command and text bytes to a single list, in the
 * order the calls are made. Each method returns the same instance, so calls chain, and Bytes
 * copies out what has been built so far. Text passes through ToAscii first, so every text byte is
 * printable ASCII or a newline.
 */
using System.Text;

namespace Bramemex.Core.Printing;

public sealed class EscPos
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;
    private readonly List<byte> _bytes = new();

    /// <summary>
    /// Keys are one-character strings, looked up with c.ToString(). A value can be longer than its
    /// key, as with "..." for one character.
    /// </summary>
    private static readonly Dictionary<string, string> Replace = new()
    {
        ["৳"] = "Tk ",
        ["—"] = "-",
        ["–"] = "-",
        ["·"] = "-",
        ["•"] = "*",
        ["’"] = "'",
        ["‘"] = "'",
        ["“"] = "\"",
        ["”"] = "\"",
        ["…"] = "...",
        ["×"] = "x",
        ["−"] = "-",
        ["\u00A0"] = " ",
    };

    public static string ToAscii(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A surrogate pair becomes a single space and its low half is skipped. Any other
            // character outside 0x20–0x7E, except '\n', also becomes a space.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(' ');
                i++;
            }
            else if (Replace.TryGetValue(c.ToString(), out var r))
            {
                sb.Append(r);
            }
            else
            {
                sb.Append(c >= 0x20 && c < 0x7F || c == '\n' ? c : ' ');
            }
        }
        return sb.ToString();
    }

    public EscPos Raw(params int[] bytes)
    {
        // Keeps only the low 8 bits, so 256 is sent as 0 and -1 as 255.
        foreach (var v in bytes) _bytes.Add((byte)(v & 0xFF));
        return this;
    }

    public EscPos Init() => Raw(Esc, 0x40);
    /// <summary>
    /// Any value other than "left" or "center" gives right alignment (2).
    /// </summary>
    public EscPos Align(string a) => Raw(Esc, 0x61, a == "left" ? 0 : a == "center" ? 1 : 2);
    public EscPos Bold(bool on) => Raw(Esc, 0x45, on ? 1 : 0);
    public EscPos Underline(bool on) => Raw(Esc, 0x2D, on ? 1 : 0);

    public EscPos Size(int width = 1, int? height = null)
    {
        // Width and height are clamped to 1–8 and stored minus one in the high and low nibble. For
        // example, Size(2) gives w=1 and h=1, so the byte is 0x11.
        var w = Math.Min(8, Math.Max(1, width)) - 1;
        var h = Math.Min(8, Math.Max(1, height ?? width)) - 1;
        return Raw(Gs, 0x21, (w << 4) | h);
    }

    /// <summary>White-on-black emphasis.</summary>
    public EscPos Invert(bool on) => Raw(Gs, 0x42, on ? 1 : 0);

    public EscPos Text(string s)
    {
        var ascii = ToAscii(s);
        // Every character from ToAscii is below 0x7F, so the cast keeps its value.
        foreach (var c in ascii) _bytes.Add((byte)c);
        return this;
    }

    public EscPos Line(string s = "") => Text(s).Raw(0x0A);
    public EscPos Feed(int lines = 1) => Raw(Esc, 0x64, Math.Min(255, Math.Max(0, lines)));

    /// <summary>A QR code, straight from the printer — no image encoder needed.</summary>
    public EscPos Qr(string data, int size = 6, char ecc = 'M')
    {
        var bytes = Encoding.UTF8.GetBytes(data);
        // The length also counts the three bytes 49, 80, 48 that precede the data, and is sent low
        // byte first. For example, 100 data bytes give 103, sent as 103, 0. The data is raw UTF-8
        // and does not pass through ToAscii.
        var len = bytes.Length + 3;
        Raw(Gs, 0x28, 0x6B, 4, 0, 49, 65, 50, 0);                                  // model 2
        Raw(Gs, 0x28, 0x6B, 3, 0, 49, 67, Math.Min(16, Math.Max(1, size)));
        // Any letter other than H, Q or L selects 49, the same as 'M'.
        Raw(Gs, 0x28, 0x6B, 3, 0, 49, 69, ecc == 'H' ? 51 : ecc == 'Q' ? 50 : ecc == 'L' ? 48 : 49);
        Raw(Gs, 0x28, 0x6B, len & 0xFF, (len >> 8) & 0xFF, 49, 80, 48);
        _bytes.AddRange(bytes);
        return Raw(Gs, 0x28, 0x6B, 3, 0, 49, 81, 48);                              // print it
    }

    public EscPos Cut(bool partial = false) => Raw(Gs, 0x56, partial ? 0x42 : 0x41, 3);

    /// <summary>Kick a drawer hanging off the printer's RJ11 port (pin 2 usually).</summary>
    public EscPos Drawer(int pin = 2) => Raw(Esc, 0x70, pin == 2 ? 0 : 1, 25, 250);

    /// <summary>
    /// Clamped to 1–9 beeps.
    /// </summary>
    public EscPos Beep(int times = 2) => Raw(Esc, 0x42, Math.Min(9, Math.Max(1, times)), 3);

    public byte[] Bytes() => _bytes.ToArray();
}
