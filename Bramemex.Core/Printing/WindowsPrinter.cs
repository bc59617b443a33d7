/*
 * Lists the printers Windows knows and sends ready-made ESC/POS bytes to one of them by name
 * through the winspool spooler. Installed enumerates local and connected printers and puts likely
 * receipt printers first, using LooksLikeReceiptPrinter. An instance holds one chosen name, and
 * each PrintAsync runs Send on a pool thread. Send opens the printer, starts a RAW document and
 * page, writes every byte in one call, then closes everything again, so no handle is kept between
 * jobs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Bramemex.Core.Printing;

// Send RAW bytes — ESC/POS — to a PRINTER BY NAME, through the driver it is
// installed with.
//
// winspool is the Win32 spooler: OpenPrinterW(name) ->
// StartDocPrinterW(level 1) -> StartPagePrinter -> WritePrinter -> End.
public sealed class WindowsPrinter : IReceiptPrinter
{
    // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS
    private const int EnumLocalAndConnections = 6;

    private readonly string _name;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr handle, int level,
        [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo1 doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

    public WindowsPrinter(string name) { _name = name; }

    /// <summary>
    /// The token only stops a job that has not started yet; once Send runs, it finishes or throws.
    /// </summary>
    public Task PrintAsync(byte[] data, CancellationToken ct = default) =>
        Task.Run(() => Send(_name, data, "Bramemex receipt"), ct);

    // The printers installed under Windows, local and connected.
    public static IReadOnlyList<string> Installed()
    {
        var names = new List<string>();
        if (!IsWindows) return names;
        // This first call passes no buffer, only to learn the byte count needed, so its false
        // return is expected and ignored.
        EnumPrinters(EnumLocalAndConnections, null, 4, IntPtr.Zero, 0, out int needed, out _);
        if (needed <= 0) return names;
        IntPtr buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // found is the number of PRINTER_INFO_4 records written; their names are read inside
            // this try, before the finally frees the buffer.
            if (!EnumPrinters(EnumLocalAndConnections, null, 4, buffer, needed, out _, out int found)) return names;
            int size = Marshal.SizeOf(typeof(PrinterInfo4));
            for (int i = 0; i < found; i++)
            {
                // Records sit back to back, so record i starts i * size bytes in.
                var item = (PrinterInfo4)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(PrinterInfo4))!;
                if (!string.IsNullOrEmpty(item.Name)) names.Add(item.Name);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        // Receipt printers first, then the rest — the dropdown should not open on a
        // fax machine or a PDF printer.
        names.Sort((a, b) => LooksLikeReceiptPrinter(b).CompareTo(LooksLikeReceiptPrinter(a))
            is var c && c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        // With the comparer above, "XP-58" sorts before "Microsoft Print to PDF", and names within
        // each group run case-insensitively from A to Z.
        return names;
    }

    // A virtual/document printer is never a receipt printer, whatever else its name says.
    public static bool LooksLikeReceiptPrinter(string name)
    {
        // Matching is by substring on the lower-cased name, and the exclusions are checked first,
        // so "POS PDF Writer" is false even though it contains "pos".
        string n = name.ToLowerInvariant();
        if (n.Contains("pdf") || n.Contains("fax") || n.Contains("onenote") || n.Contains("xps")) return false;
        foreach (string hint in new[] { "pos", "receipt", "thermal", "58", "80", "xp-", "xprinter",
            "rongta", "rp-", "tm-", "epson tm", "gprinter", "gainscha", "sewoo", "bixolon",
            "star tsp", "citizen", "kot", "kitchen" })
            if (n.Contains(hint)) return true;
        return false;
    }

    private static bool IsWindows =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static void Send(string printer, byte[] data, string docName)
    {
        if (!IsWindows) throw new PlatformNotSupportedException("Windows printers work on Windows only.");
        // The Win32 error is read straight after the failing call, here and in Fail, before
        // another native call can overwrite it.
        if (!OpenPrinter(printer, out IntPtr handle, IntPtr.Zero))
            throw new IOException($"Printer \"{printer}\" was not found ({new Win32Exception(Marshal.GetLastWin32Error()).Message}).");
        try
        {
            // RAW: the document is already the printer's own language, so the
            // driver must pass it through untouched. "RAW" is the documented
            // pDatatype for that.
            var info = new DocInfo1 { DocName = docName, DataType = "RAW" };
            // Level 1 tells the spooler the struct is DocInfo1; OutputFile stays null, so the
            // bytes go to the printer rather than to a file.
            if (!StartDocPrinter(handle, 1, info)) throw Fail(printer);
            // The nested finally blocks undo each step that succeeded: a failure after
            // StartDocPrinter still ends the document, and any failure after OpenPrinter still
            // closes the handle.
            try
            {
                if (!StartPagePrinter(handle)) throw Fail(printer);
                IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                try
                {
                    // The write must report every byte: with 512 bytes sent and 300 reported
                    // written, it throws even though WritePrinter returned true.
                    Marshal.Copy(data, 0, buffer, data.Length);
                    // A short write is a failure.
                    if (!WritePrinter(handle, buffer, data.Length, out int written) || written != data.Length)
                        throw Fail(printer);
                }
                finally { Marshal.FreeHGlobal(buffer); }
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    private static IOException Fail(string printer) =>
        new IOException($"Printer \"{printer}\": {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? DocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? DataType;
    }

    /// <summary>
    /// Mirrors PRINTER_INFO_4 field for field; Installed steps through the buffer by this struct's
    /// marshalled size, so a changed field would misread every record after the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Server;
        public int Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level,
        IntPtr buffer, int size, out int needed, out int returned);
}
