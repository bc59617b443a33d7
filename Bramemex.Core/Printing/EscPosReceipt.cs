using Bramemex.Core.Api;

namespace Bramemex.Core.Printing;

/// <summary>
/// Till-receipt renderer — a facade over the unified <see cref="Documents"/> renderers.
/// </summary>
public static class EscPosReceipt
{
    public static int ColumnsFor(string paper) => EscPosDoc.ColumnsFor(paper);

    /// <summary>
    /// The time zone is fixed here, so callers can't pick another.
    /// </summary>
    public static byte[] Render(PrintableInvoice doc, bool openDrawer = false, int? columns = null) =>
        Documents.Receipt(doc, openDrawer, columns, "Asia/Dhaka", null);

    public static string Ascii(string s) => EscPos.ToAscii(s);

    public static IEnumerable<string> Wrap(string text, int width) => EscPosDoc.Wrap(text, width);
}
