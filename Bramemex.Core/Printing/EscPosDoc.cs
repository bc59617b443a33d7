/*
 * Lays out text in fixed character columns on top of an EscPos builder. The column count comes
 * from the paper and font names. Start emits Init and applies the font, and it sets _baseHeight,
 * which Size reads afterwards. Line wraps text to Cols divided by the current scale, and Pair
 * right-aligns a value after wrapped left text. Money, Qty and Parse format decimal strings and
 * treat unparsable input as zero.
 */
using System.Globalization;

namespace Bramemex.Core.Printing;

/// <summary>
/// Line-level layout on top of <see cref="EscPos"/>: wraps a string to the paper width and
/// lines text up in money columns.
/// </summary>
public sealed class EscPosDoc
{
    /// <summary>
    /// Horizontal scale from the last Size call; Line divides Cols by it.
    /// </summary>
    private int _scale = 1;
    /// <summary>
    /// Set to 2 by Start when the font is "large"; Size never picks a height below it.
    /// </summary>
    private int _baseHeight = 1;
    private readonly string _font = "normal";

    public EscPos EscPos { get; } = new EscPos();
    public int Cols { get; }

    public EscPosDoc(int cols) => Cols = cols;

    public EscPosDoc(string paper, string fontSize) : this(ColumnsFor(paper, fontSize)) =>
        _font = fontSize ?? "normal";

    public EscPosDoc(int cols, string fontSize) : this(cols) => _font = fontSize ?? "normal";

    public static int ColumnsFor(string paper) => paper == "thermal_58" ? 32 : 48;

    /// <summary>
    /// With "small", thermal_58 gets 42 columns and any other paper gets 64. Other font sizes get
    /// 32 or 48.
    /// </summary>
    public static int ColumnsFor(string paper, string fontSize) =>
        fontSize == "small" ? (paper == "thermal_58" ? 42 : 64) : ColumnsFor(paper);

    public EscPosDoc Start()
    {
        EscPos.Init();
        if (_font == "small") EscPos.Raw(0x1B, 0x4D, 1);                       // printer's small font
        else if (_font == "large") { _baseHeight = 2; EscPos.Size(1, 2); }
        return this;
    }

    public EscPosDoc Align(string a) { EscPos.Align(a); return this; }
    public EscPosDoc Bold(bool on) { EscPos.Bold(on); return this; }
    /// <summary>
    /// With the large font, Size(1) sends Size(1, 2), so text keeps its double height.
    /// </summary>
    public EscPosDoc Size(int scale) { _scale = scale; EscPos.Size(scale, Math.Max(scale, _baseHeight)); return this; }

    public EscPosDoc Line(string s = "")
    {
        // For example, Cols 48 at scale 2 gives 24 columns, with a floor of 4.
        var cols = Math.Max(4, Cols / _scale);
        // Wrap returns no lines for "", so an empty string is replaced by one blank entry and
        // still prints a line.
        foreach (var part in s.Length > 0 ? Wrap(EscPos.ToAscii(s), cols) : new List<string> { "" })
            EscPos.Line(part);
        return this;
    }

    public EscPosDoc Rule(char ch = '-') { EscPos.Line(new string(ch, Cols)); return this; }

    public EscPosDoc Pair(string left, string right)
    {
        var r = EscPos.ToAscii(right);
        // For example, Cols 32 with right text "1,250" leaves 26 columns for the left text.
        var leftCols = Math.Max(4, Cols - r.Length - 1);
        var lines = Wrap(EscPos.ToAscii(left), leftCols);
        // An empty left side still gives one line to carry the right-hand value.
        if (lines.Count == 0) lines.Add("");
        for (var i = 0; i < lines.Count - 1; i++) EscPos.Line(lines[i]);
        var last = lines[lines.Count - 1];
        // The gap is at least one space, even when last and r together fill Cols.
        EscPos.Line(last + new string(' ', Math.Max(1, Cols - last.Length - r.Length)) + r);
        return this;
    }

    /// <summary>
    /// Word-wrap preserving the line's leading spaces as the hanging indent, so modifier
    /// lines ("  + Extra cheese") wrap under their own text instead of the left margin.
    /// </summary>
    public static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var indent = raw.Length - raw.TrimStart(' ').Length;
            // The indent is capped so at least 4 columns stay for text. For example, width 10 with
            // indent 8 gives a pad of 6 and 4 columns for text.
            var pad = new string(' ', Math.Min(indent, Math.Max(0, width - 4)));
            var avail = width - pad.Length;
            // Marks the first line from this segment, so only its lines get the pad.
            var start = lines.Count;

            var cur = "";
            var words = raw.Split(' ').Where(x => x.Length > 0);
            foreach (var w0 in words)
            {
                var w = w0;
                // A word longer than avail is cut into avail-sized pieces after the current line
                // is flushed. For example, with avail 5, "ABCDEFGHIJ" adds "ABCDE" and keeps
                // "FGHIJ" as the current line.
                while (w.Length > avail) { if (cur.Length > 0) { lines.Add(cur); cur = ""; } lines.Add(w.Substring(0, avail)); w = w.Substring(avail); }
                if (cur.Length + (cur.Length > 0 ? 1 : 0) + w.Length > avail) { lines.Add(cur); cur = ""; }
                cur = cur.Length > 0 ? cur + " " + w : w;
            }
            // A segment with no words adds no line, so blank lines inside the text are dropped.
            if (cur.Length > 0) lines.Add(cur);

            for (var i = start; i < lines.Count; i++) lines[i] = pad + lines[i];
        }
        return lines;
    }

    /// <summary>Round to 2dp only where there are fractions — whole-taka prices stay clean.</summary>
    public static string Money(string v)
    {
        var d = Parse(v);
        // Whole-number values print without decimals. For example, 12.00001 rounds to 12 at four
        // places and prints "12", while 1250.5 prints "1,250.50".
        return Math.Round(d, 4) == Math.Truncate(Math.Round(d, 4))
            ? Math.Round(d, 0, MidpointRounding.AwayFromZero).ToString("#,##0", CultureInfo.InvariantCulture)
            : Math.Round(d, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, 2.5 prints "2.5", 1.0 prints "1", and 0.3333 prints "0.333".
    /// </summary>
    public static string Qty(string v) => Math.Round(Parse(v), 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a sign, thousands separators and a decimal point in invariant format. Null or
    /// unparsable input gives 0.
    /// </summary>
    public static decimal Parse(string v) => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
}
