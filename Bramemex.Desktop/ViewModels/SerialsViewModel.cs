/*
 * Looks up units by serial number and turns each server record into display text. FindAsync trims
 * the query, asks the server for matching serials, and rebuilds Rows with one SerialRow per
 * record, all compared against the same "today" string. SerialRow works out the status wording,
 * the warranty line and a multi-line event history up front, so the view only binds to strings and
 * one flag.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core;
using Bramemex.Core.Api;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>What shows for one unit. Built so the view can stay dumb.</summary>
public sealed class SerialRow
{
    /// <summary>
    /// today must use the same year-month-day layout as WarrantyUntil, because the warranty checks
    /// compare the two strings character by character rather than as dates.
    /// </summary>
    public SerialRow(SerialRecord r, string today)
    {
        Title = r.ProductName;
        Serial = r.Serial;
        // Any status outside the three listed ones, including an unknown one, shows as "Sold".
        StatusText = r.Status switch { "in_stock" => "In stock", "returned" => "Returned", "scrapped" => "Scrapped", _ => "Sold" };
        // A warranty ending today still counts as running, because equal strings compare as 0. A
        // null end date gives no warranty line at all.
        Warranty = r.WarrantyUntil == null ? null
            : (string.CompareOrdinal(r.WarrantyUntil, today) >= 0 ? "Warranty until " : "Warranty ended ") + r.WarrantyUntil;
        WarrantyOver = r.WarrantyUntil != null && string.CompareOrdinal(r.WarrantyUntil, today) < 0;
        // One line per event, in the order the server sent them. The timestamp is cut to its first
        // ten characters, the date part, when it is at least that long.
        History = string.Join("\n", r.Events.Select(e =>
            (e.At.Length >= 10 ? e.At[..10] : e.At) + "   " + Kind(e.Kind)
            + " · " + e.DocNumber + (e.ContactName == null ? "" : " · " + e.ContactName)
            + (e.Conflict ? "   (sold twice: check this)" : "")));
    }

    /// <summary>
    /// An event kind not listed here is shown exactly as the server sent it.
    /// </summary>
    private static string Kind(string k) => k switch
    {
        "received" => "Bought",
        "sold" => "Sold",
        "returned" => "Returned",
        "voided" => "Sale cancelled",
        _ => k,
    };

    public string Title { get; }
    public string Serial { get; }
    public string StatusText { get; }
    public string? Warranty { get; }
    public bool WarrantyOver { get; }
    public string History { get; }
}

public sealed partial class SerialsViewModel : ViewModelBase
{
    private readonly AppServices _app;

    public SerialsViewModel(AppServices app) { _app = app; }

    [ObservableProperty] private string? _query;
    [ObservableProperty] private string? _message;

    public ObservableCollection<SerialRow> Rows { get; } = new();

    [RelayCommand]
    private async Task FindAsync()
    {
        // A blank or whitespace-only query does nothing, so the old rows and message stay.
        var q = Query?.Trim();
        if (string.IsNullOrEmpty(q)) return;
        Message = null;
        try
        {
            var found = await ContactsApi.SerialsAsync(_app.Api, q);
            // Rows are cleared only after the call succeeds, so a failed lookup keeps the previous
            // results beside the error message.
            Rows.Clear();
            var today = System.DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var r in found) Rows.Add(new SerialRow(r, today));
            if (found.Count == 0) Message = "Nothing found. Check the number.";
        }
        catch (System.Exception ex) { Message = ex.Message; }
    }
}
