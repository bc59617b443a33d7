namespace Bramemex.Core.Reports;

using System.Globalization;
using System.Text;

/// <summary>
/// Builds CSV so a reconciling accountant gets the same file whichever device produced
/// it: quoted only when needed, header row always.
/// </summary>
public static class Csv
{
    /// <summary>
    /// <paramref name="header"/> and each row must already be in display order — pass
    /// numbers pre-rounded the way the on-screen table shows them, or the file and the
    /// screen will disagree about the same total.
    /// </summary>
    public static string Build(IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();

        // UTF-8 BOM: Excel on Windows otherwise reads an Urdu item name as Latin-1.
        sb.Append('\uFEFF');

        // Rows end in CRLF, the line ending RFC 4180 specifies.
        sb.Append(string.Join(",", header.Select(Cell))).Append("\r\n");
        foreach (var row in rows)
        {
            sb.Append(string.Join(",", row.Select(Cell))).Append("\r\n");
        }

        return sb.ToString();
    }

    // A cell that starts with =, +, -, or @ is read as a formula when the file is opened
    // in Excel or Sheets — `=HYPERLINK(...)` fires on open, `=WEBSERVICE` phones home.
    // `-5` is legitimate though, which is why the check is "and isn't a number"
    // rather than a blanket escape: escaping `-5` turns a cost into text and breaks sums.
    private static string Cell(string? v)
    {
        v ??= "";
        // The number check uses the invariant culture with its thousands separator, so "-5",
        // "-1,000.50" and even "-5,5" (read as -55) stay numbers, while "-x" is escaped with a quote.
        if (v.Length > 0 && "=+-@".IndexOf(v[0]) >= 0 && !decimal.TryParse(v, NumberStyles.Number,
                CultureInfo.InvariantCulture, out _))
        {
            v = "'" + v;
        }

        // Quoting is needed only for commas, quotes or line breaks; inner quotes are doubled, so
        // a"b becomes "a""b".
        return v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? v
            : "\"" + v.Replace("\"", "\"\"") + "\"";
    }
}
