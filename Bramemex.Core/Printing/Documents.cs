/*
 * Builds the byte streams for the desktop's ESC/POS printer slips: sale receipts, order slips,
 * refund slips, delivery challans, kitchen order tickets, pre-bills and X/Z register reports.
 * Every public builder follows the same pattern: it creates an EscPosDoc sized from the paper, a
 * column override or the font size, writes lines through its fluent alignment, bold and size
 * calls, and finishes on the shared EscPos writer with feed, cut, an optional drawer kick and
 * Bytes(). Amounts stay strings until EscPosDoc.Money formats them, and timestamps go through
 * FormatTime so each slip shows the business's local clock. Kot hands off to KotWith whenever
 * settings are supplied.
 */
namespace Bramemex.Core.Printing;

using System;
using System.Collections.Generic;
using System.Globalization;
using Bramemex.Core.Api;

/// <summary>
/// ESC/POS documents the desktop prints.
///
/// Money and tax arrive as strings and are formatted for display only, never
/// converted to double: the accounting keeps working in exact decimals.
/// </summary>
public static class Documents
{
    /// <summary>
    /// Indexed by Month - 1, so January (1) maps to slot 0.
    /// </summary>
    static readonly string[] Months =
    ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    // Map the IANA names the server sends to Windows zones for platforms
    // that only know the Windows ids. An unknown zone keeps the business
    // clock, it does not crash the print.
    static readonly Dictionary<string, string> WindowsZones = new()
    {
        ["Asia/Dhaka"] = "Bangladesh Standard Time",
        ["Asia/Kolkata"] = "India Standard Time",
        ["Asia/Karachi"] = "Pakistan Standard Time",
        ["Asia/Kathmandu"] = "Nepal Standard Time",
        ["UTC"] = "UTC",
    };

    /// <summary>
    /// Resolves a zone in three steps: the id as the system knows it, then the Windows id from
    /// WindowsZones, then a fallback. The fallback is TimeZoneInfo.Utc for "UTC" and otherwise a
    /// custom zone six hours ahead of UTC, named after the id, with no daylight saving.
    /// </summary>
    static TimeZoneInfo Zone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception)
        {
            try
            {
                if (WindowsZones.TryGetValue(id, out var win))
                    return TimeZoneInfo.FindSystemTimeZoneById(win);
            }
            catch (Exception) { }
            // Reached when the id is unknown, is not in the map, or its mapped Windows id is not
            // found.
            return id == "UTC" ? TimeZoneInfo.Utc : TimeZoneInfo.CreateCustomTimeZone(id, TimeSpan.FromHours(6), id, id);
        }
    }

    /// <summary>
    /// "24 May 2026, 10:10 AM" in the business's own clock — the server sends
    /// UTC, and a till in another timezone would otherwise print a shifted
    /// time.
    /// </summary>
    public static string FormatTime(string iso, string timeZone = "Asia/Dhaka")
    {
        // AssumeUniversal reads a timestamp without an offset as UTC. A string that will not parse
        // comes back unchanged, so the slip still shows something.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
            return iso;
        // With "2026-05-24T04:10:00Z" and a zone six hours ahead of UTC, local becomes 10:10 on 24
        // May.
        var local = TimeZoneInfo.ConvertTime(when, Zone(timeZone));
        // Hour 0 becomes 12 (12 AM), 12 stays 12 (PM), and 13 becomes 1, which prints as "01 PM".
        var h12 = local.Hour % 12 == 0 ? 12 : local.Hour % 12;
        return $"{local.Day:00} {Months[local.Month - 1]} {local.Year}, "
             + $"{h12:00}:{local.Minute:00} {(local.Hour < 12 ? "AM" : "PM")}";
    }

    /// <summary>
    /// Header text for known order types. Kot prints an unknown type as sent, while KotWith
    /// upper-cases it.
    /// </summary>
    static readonly Dictionary<string, string> TypeLabel = new()
    {
        ["dine_in"] = "DINE IN", ["takeaway"] = "TAKEAWAY", ["delivery"] = "DELIVERY",
        ["pickup"] = "PICKUP", ["online"] = "ONLINE",
    };

    /// <summary>
    /// Both helpers compare amount strings through EscPosDoc.Parse. Positive hides zero and
    /// negative values, while NonZero keeps negatives such as a downward round-off.
    /// </summary>
    static bool Positive(string v) => EscPosDoc.Parse(v) > 0;
    static bool NonZero(string v) => EscPosDoc.Parse(v) != 0;

    // ---------------------------------------------------------------- receipt

    public static byte[] Receipt(PrintableInvoice d, bool openDrawer = false, int? columns = null,
                                 string timeZone = "Asia/Dhaka", string? fontSize = null, int drawerPin = 2)
    {
        var layout = d.Layout.Config;
        var sale = d.Sale;
        // An explicit column count wins; otherwise the width comes from the layout's paper and the
        // font size.
        var doc = new EscPosDoc(columns ?? EscPosDoc.ColumnsFor(d.Layout.Paper, fontSize), fontSize);
        var p = doc.EscPos;
        // Start runs before any text so the printer is set up first.
        doc.Start();

        doc.Align("center").Bold(true).Size(2).Line(d.Business.Name).Size(1).Bold(false);
        // The branch name is skipped when it just repeats the business name.
        if (!string.IsNullOrEmpty(d.Branch.Name) && d.Branch.Name != d.Business.Name)
            doc.Line(d.Branch.Name);
        // An empty branch address falls back to the business address.
        var addr = string.IsNullOrEmpty(d.Branch.Address) ? d.Business.Address : d.Branch.Address;
        if (layout.ShowBusinessAddress && !string.IsNullOrEmpty(addr)) doc.Line(addr);

        // The branch phone is used whenever it is not null, and the business phone only when it is
        // null.
        var phone = d.Branch.Phone ?? d.Business.Phone;
        if (layout.ShowBusinessPhone && !string.IsNullOrEmpty(phone)) doc.Line(phone);
        if (layout.ShowVatReg && !string.IsNullOrEmpty(d.Business.VatRegNo))
            doc.Line($"{d.Business.VatRegLabel}: {d.Business.VatRegNo}");
        if (!string.IsNullOrEmpty(layout.HeaderText)) doc.Line(layout.HeaderText);

        doc.Rule();
        // A quotation takes the quotation title; every other doc type takes the invoice title.
        doc.Bold(true).Line(sale.DocType == "quotation"
            ? layout.QuotationTitle.ToUpperInvariant()
            : layout.InvoiceTitle.ToUpperInvariant()).Bold(false);
        // Only one Mushak heading prints, and 6.3 takes precedence over 6.9.
        if (d.Mushak63) doc.Line("Mushak-6.3 (Tax invoice)");
        else if (d.Turnover69) doc.Line("Mushak-6.9 (Turnover tax invoice)");
        if (d.Duplicate) doc.Bold(true).Line("DUPLICATE").Bold(false);

        var stamp = FormatTime(sale.IssuedAt, timeZone);
        var head = $"No. {sale.Number}  {stamp}";
        // Number and time share a line only if they fit the width. "No. INV-0001  24 May 2026,
        // 10:10 AM" is 35 characters, so it stays on one line at 48 columns and splits onto two at
        // 32.
        if (head.Length <= doc.Cols) doc.Line(head);
        else doc.Line($"No. {sale.Number}").Line(stamp);

        doc.Align("left");
        // Walk-in sales never print a customer block.
        if (layout.ShowCustomer && !sale.IsWalkIn)
        {
            doc.Line($"Customer: {d.Customer.Name}");
            if (layout.ShowCustomerPhone && !string.IsNullOrEmpty(d.Customer.Phone))
                doc.Line(d.Customer.Phone!);
        }
        if (d.VatBuyer is not null)
        {
            // The buyer's name prints only when the customer line above did not, so it never
            // appears twice. The BIN always prints.
            if (sale.IsWalkIn || !layout.ShowCustomer) doc.Line($"Buyer: {d.VatBuyer.Name}");
            doc.Line($"Buyer BIN: {d.VatBuyer.Bin}");
        }
        if (d.Mushak63 && !sale.IsWalkIn && !string.IsNullOrEmpty(d.Customer.Address))
            doc.Line($"Address: {d.Customer.Address}");
        doc.Rule();

        foreach (var l in sale.Lines)
        {
            doc.Line(string.IsNullOrEmpty(l.VariationName) ? l.ProductName : $"{l.ProductName} ({l.VariationName})");
            // The qty/price detail is indented two spaces under the product name. The unit name is
            // optional and the price includes tax.
            var qtyAndPrice = $"  {EscPosDoc.Qty(l.Qty)}" + (layout.ShowUnit ? $" {l.UnitName}" : "") + $" x {EscPosDoc.Money(l.UnitPriceIncTax)}";
            // The per-unit discount is shown in brackets only when it is above zero.
            if (layout.ShowDiscount && Positive(l.DiscountPerUnit)) qtyAndPrice += $" (-{EscPosDoc.Money(l.DiscountPerUnit)})";
            doc.Pair(qtyAndPrice, EscPosDoc.Money(l.LineTotal));
            if (!string.IsNullOrEmpty(l.Note))
                foreach (var line in EscPosDoc.Wrap(l.Note!, doc.Cols - 4)) doc.Line($"    {line}");
        }
        doc.Rule();

        doc.Pair("Subtotal", EscPosDoc.Money(sale.Subtotal));
        if (layout.ShowDiscount && Positive(sale.DiscountAmount)) doc.Pair("Discount", $"-{EscPosDoc.Money(sale.DiscountAmount)}");
        if (d.Mushak63)
        {
            // Value excluding VAT is Total minus TaxAmount, written with four decimals in
            // invariant culture so Money can read it back. For example, Total "115" and TaxAmount
            // "15" give "100.0000".
            doc.Pair("Value excl. VAT", EscPosDoc.Money((EscPosDoc.Parse(sale.Total) - EscPosDoc.Parse(sale.TaxAmount)).ToString("0.0000", CultureInfo.InvariantCulture)));
            // A 6.3 invoice with no tax still shows an explicit zero VAT line. The VAT lines below
            // print only non-zero amounts, so the zero is never printed twice.
            if (EscPosDoc.Parse(sale.TaxAmount) == 0) doc.Pair("VAT", EscPosDoc.Money("0"));
        }
        if (layout.ShowTaxBreakdown)
        {
            // With the breakdown on, each non-zero tax prints under its own name, and the single
            // VAT total is left out.
            foreach (var t in sale.TaxBreakdown) if (NonZero(t.TaxAmount)) doc.Pair(t.Name, EscPosDoc.Money(t.TaxAmount));
        }
        else if (NonZero(sale.TaxAmount)) doc.Pair("VAT", EscPosDoc.Money(sale.TaxAmount));

        // Each charge line appears only when its amount is non-zero. A negative round-off still
        // prints because NonZero, not Positive, is used.
        if (NonZero(sale.ShippingCharge)) doc.Pair("Delivery", EscPosDoc.Money(sale.ShippingCharge));
        if (NonZero(sale.ServiceCharge)) doc.Pair("Service charge", EscPosDoc.Money(sale.ServiceCharge));
        if (NonZero(sale.TipAmount)) doc.Pair("Tip", EscPosDoc.Money(sale.TipAmount));
        if (NonZero(sale.RoundOff)) doc.Pair("Round off", EscPosDoc.Money(sale.RoundOff));

        doc.Bold(true).Pair($"TOTAL ({d.Business.Currency})", EscPosDoc.Money(sale.Total)).Bold(false);

        // Payments, change and dues belong only to invoices, so quotations and other doc types end
        // at the total.
        if (sale.DocType == "invoice")
        {
            if (layout.ShowPaid)
                foreach (var pay in sale.Payments)
                    if (pay.Status == "posted")
                        doc.Pair(string.IsNullOrEmpty(pay.Reference) ? pay.MethodName : $"{pay.MethodName} {pay.Reference}", EscPosDoc.Money(pay.Amount));

            // Cash received and change print only when change is due.
            if (d.Cash is not null && Positive(d.Cash.Change))
            {
                doc.Pair("Cash received", EscPosDoc.Money(d.Cash.Received));
                doc.Bold(true).Pair("CHANGE", EscPosDoc.Money(d.Cash.Change)).Bold(false);
            }
            if (layout.ShowDue && Positive(sale.DueTotal)) doc.Bold(true).Pair("DUE", EscPosDoc.Money(sale.DueTotal)).Bold(false);
            // This is the customer's outstanding balance across all bills, separate from this
            // sale's due.
            if (layout.ShowCustomerTotalDue && Positive(d.Customer.TotalDue)) doc.Pair("Total due (all bills)", EscPosDoc.Money(d.Customer.TotalDue));
        }

        if (!string.IsNullOrEmpty(sale.Notes)) doc.Line(sale.Notes!);

        doc.Rule();
        doc.Align("center");
        if (!string.IsNullOrEmpty(layout.FooterText)) doc.Line(layout.FooterText);
        // The QR code is written straight to the EscPos writer at size 6, with blank lines around
        // it.
        if (layout.ShowQr && !string.IsNullOrEmpty(d.PublicUrl))
        {
            doc.Line("");
            p.Qr(d.PublicUrl!, 6);
            doc.Line("");
        }
        doc.Line("Powered by Bramemex");
        // The feed moves the last lines past the cutter before the cut. The drawer kick, if asked
        // for, comes after the cut.
        p.Feed(3).Cut();
        if (openDrawer) p.Drawer(drawerPin);
        return p.Bytes();
    }

    // ------------------------------------------------------------- slips etc

    public static byte[] OrderSlip(string businessName, string orderNumber, string customer,
                                   string? readyOn, IEnumerable<string> items, decimal total, decimal advance,
                                   string paper = "thermal_80", string? fontSize = null)
    {
        // Turns a decimal into an invariant-culture string so Money always sees a dot as the
        // decimal separator.
        string M(decimal v) => EscPosDoc.Money(v.ToString(CultureInfo.InvariantCulture));
        // The width comes from the paper name and font size; there is no column override here.
        var doc = new EscPosDoc(paper, fontSize);
        var p = doc.EscPos;
        doc.Start();
        doc.Align("center").Bold(true).Size(2).Line(businessName).Size(1).Bold(false);
        doc.Rule();
        doc.Bold(true).Line("ORDER").Bold(false);
        doc.Line($"No. {orderNumber}");
        doc.Align("left").Line(customer);
        if (!string.IsNullOrEmpty(readyOn)) doc.Bold(true).Line($"Ready on {readyOn}").Bold(false);
        doc.Rule();
        // Item lines are printed exactly as supplied, already composed by the caller.
        foreach (var line in items) doc.Line(line);
        doc.Rule();
        doc.Pair("Total", M(total));
        if (advance > 0) doc.Pair("Advance paid", M(advance));
        // The balance never goes below zero: a total of 500 with 600 advance prints 0.
        doc.Bold(true).Pair("BALANCE", M(Math.Max(0, total - advance))).Bold(false);
        p.Feed(3).Cut();
        return p.Bytes();
    }

    public static byte[] Refund(string businessName, string returnNumber, string invoiceNumber,
                                IEnumerable<string> items, decimal value, decimal refund, RefundPrint s,
                                string paper = "thermal_80", string? fontSize = null, bool openDrawer = false,
                                int drawerPin = 2)
    {
        var doc = new EscPosDoc(paper, fontSize);
        var p = doc.EscPos;
        doc.Start();
        doc.Align("center").Bold(true).Size(2).Line(businessName).Size(1).Bold(false);
        doc.Rule();
        doc.Bold(true).Line("RETURN / REFUND").Bold(false);
        doc.Line($"No. {returnNumber}");
        if (s.ShowOriginalInvoice) doc.Line($"Invoice {invoiceNumber}");
        doc.Align("left").Rule();
        foreach (var line in items) doc.Line(line);
        doc.Rule();
        string M(decimal v) => EscPosDoc.Money(v.ToString(CultureInfo.InvariantCulture));
        doc.Pair("Returned", M(value));
        // With a cash refund, the refunded amount is shown. Without one (refund 0, value 250), the
        // slip prints "TAKEN OFF DUE 250", meaning the return reduced what the customer owes.
        doc.Bold(true).Pair(refund > 0 ? "REFUNDED" : "TAKEN OFF DUE", M(refund > 0 ? refund : value)).Bold(false);
        // The signature line is preceded by a blank line to leave room to sign.
        if (s.ShowSignatureLine) doc.Line("").Line("Signature: ____________");
        // A footer made of whitespace only is skipped.
        if (!string.IsNullOrWhiteSpace(s.Footer)) doc.Align("center").Line(s.Footer!);
        p.Feed(3).Cut();
        if (openDrawer) p.Drawer(drawerPin);
        return p.Bytes();
    }

    // ------------------------------------------------------------- challan

    /// <summary>
    /// Delivery challan — goods out of the door. No prices.
    /// </summary>
    public static byte[] Challan(PrintableInvoice d, int? columns = null, string timeZone = "Asia/Dhaka", string? fontSize = null)
    {
        var sale = d.Sale;
        var doc = new EscPosDoc(columns ?? EscPosDoc.ColumnsFor(d.Layout.Paper, fontSize), fontSize);
        var p = doc.EscPos;
        // This slip calls Init directly rather than Start, so no font command is sent, though the
        // column count above follows the font size.
        p.Init();
        doc.Align("center").Bold(true).Size(2).Line(d.Business.Name).Size(1).Bold(false);
        if (!string.IsNullOrEmpty(d.Branch.Name) && d.Branch.Name != d.Business.Name) doc.Line(d.Branch.Name);
        var phone = d.Branch.Phone ?? d.Business.Phone;
        // The phone always prints when present; no layout flags apply to the challan.
        if (!string.IsNullOrEmpty(phone)) doc.Line(phone!);
        doc.Rule();
        doc.Bold(true).Line("DELIVERY CHALLAN").Bold(false);
        doc.Line($"No. {sale.Number}").Line(FormatTime(sale.IssuedAt, timeZone));
        doc.Align("left");
        // Non-walk-in sales get the full To block: name, then phone and address if present.
        if (!sale.IsWalkIn)
        {
            doc.Line($"To: {d.Customer.Name}");
            if (!string.IsNullOrEmpty(d.Customer.Phone)) doc.Line(d.Customer.Phone!);
            if (!string.IsNullOrEmpty(d.Customer.Address)) doc.Line(d.Customer.Address!);
        }
        doc.Rule();
        foreach (var l in sale.Lines)
        {
            // The product sits on the left and the quantity with its unit on the right. Trim drops
            // the trailing space when the unit name is empty.
            doc.Pair(string.IsNullOrEmpty(l.VariationName) ? l.ProductName : $"{l.ProductName} ({l.VariationName})",
                     $"{EscPosDoc.Qty(l.Qty)} {l.UnitName}".Trim());
            if (!string.IsNullOrEmpty(l.Note))
                foreach (var line in EscPosDoc.Wrap(l.Note!, doc.Cols - 4)) doc.Line($"    {line}");
        }
        doc.Rule();
        // Blank lines separate the two signature lines so each has room.
        doc.Line("").Line("Delivered by: ____________").Line("").Line("Received by:  ____________");
        p.Feed(3).Cut();
        return p.Bytes();
    }

    // --------------------------------------------------------------- KOT

    /// <summary>
    /// The kitchen slip.
    ///
    /// Modifiers and the line notes are the point of the thing: a kitchen
    /// cannot make what the slip does not say.
    /// </summary>
    public static byte[] Kot(Kot k, string paper = "thermal_80", bool beep = false, int? columns = null,
                              string timeZone = "Asia/Dhaka", KotOptions? options = null)
    {
        // When settings are passed, KotWith builds the whole slip and the rest of this method is
        // skipped.
        if (options is not null) return KotWith(k, paper, beep, timeZone, options);
        // The width follows the paper only, since this slip takes no font size.
        var doc = new EscPosDoc(columns ?? EscPosDoc.ColumnsFor(paper));
        var p = doc.EscPos;
        p.Init();
        // The beep is sent right after Init, before any text.
        if (beep) p.Beep(2);

        doc.Align("center");
        if (k.Kind == "cancel")
        {
            // The cancel banner is printed inverted. Inversion is switched off before the next
            // line so only the banner is reversed.
            p.Invert(true);
            doc.Bold(true).Size(2).Line(" CANCEL ").Size(1);
            p.Invert(false);
            doc.Bold(false);
        }
        // The table leads; without one, the order type does.
        var head = !string.IsNullOrEmpty(k.TableName) ? $"TABLE {k.TableName}" : (TypeLabel.TryGetValue(k.OrderType, out var label) ? label : k.OrderType);
        doc.Bold(true).Size(2).Line(head).Size(1);
        doc.Line($"Order #{k.OrderNumber}  KOT {k.Number}").Bold(false);
        if (!string.IsNullOrEmpty(k.StationName)) doc.Line(k.StationName);
        doc.Line(FormatTime(k.CreatedAt, timeZone));
        if (!string.IsNullOrEmpty(k.WaiterName)) doc.Line($"Waiter: {k.WaiterName}");
        doc.Align("left").Rule('=');

        // at holds the last course that got a header. Lines with no course leave it unchanged, so
        // courses 1, none, 1 produce a single "Course 1" header.
        int? at = null;
        var first = true;
        foreach (var l in k.Lines)
        {
            if (l.Course is not null && (first || l.Course != at))
            {
                at = l.Course;
                doc.Line($"-- Course {l.Course} --");
            }
            first = false;
            // The seat shows as a suffix, for example " [S3]", only when the line has one.
            var seat = l.Seat is null ? "" : $" [S{l.Seat}]";
            doc.Bold(true).Line($"{EscPosDoc.Qty(l.Qty)} x {l.Name}{seat}").Bold(false);
            foreach (var m in l.Modifiers) doc.Line($"   + {m}");
            if (!string.IsNullOrEmpty(l.Note)) doc.Line($"   ! {l.Note}");
        }
        doc.Rule('=');
        if (!string.IsNullOrEmpty(k.Reason)) doc.Line($"Reason: {k.Reason}");
        // A partial cut is used on kitchen slips.
        p.Feed(3).Cut(partial: true);
        return p.Bytes();
    }

    /// <summary>
    /// KOT with the per-business settings applied. Course headers are core;
    /// everything else is a setting.
    /// </summary>
    static byte[] KotWith(Kot k, string paper, bool beep, string timeZone, KotOptions o)
    {
        var s = o.Settings;
        var doc = new EscPosDoc(paper, s.FontSize);
        var p = doc.EscPos;
        // Start is used here, unlike the bare Kot, so the configured font size is applied.
        doc.Start();
        if (beep) p.Beep(2);

        doc.Align("center");
        if (!string.IsNullOrWhiteSpace(s.Header)) doc.Line(s.Header!);
        if (k.Kind == "cancel")
        {
            p.Invert(true);
            doc.Bold(true).Size(2).Line(" CANCEL ").Size(1);
            p.Invert(false);
            doc.Bold(false);
        }
        // A table counts only when the table setting is on and the ticket has one.
        var atTable = s.ShowTable && !string.IsNullOrEmpty(k.TableName);
        var typeLabel = TypeLabel.TryGetValue(k.OrderType, out var l) ? l : k.OrderType.ToUpperInvariant();
        doc.Bold(true);
        // The big header shows the table, or else the token when tokens are on. When neither
        // applies, no big header is printed.
        if (atTable) doc.Size(2).Line($"TABLE {k.TableName}").Size(1);
        else if (s.ShowToken) doc.Size(2).Line($"TOKEN {k.OrderNumber}").Size(1);
        // The order-type line is skipped only for dine-in orders that already show a table, since
        // the table implies dine-in.
        if (s.ShowOrderType) { if (!atTable || k.OrderType != "dine_in") doc.Line(typeLabel); }
        // The order number joins the KOT line only when tokens are on and a table took the big
        // header. Otherwise the TOKEN line already showed it, or tokens are off.
        doc.Line((s.ShowToken && atTable ? $"Order #{k.OrderNumber}  " : "") + $"KOT {k.Number}").Bold(false);
        if (!string.IsNullOrEmpty(k.StationName)) doc.Line(k.StationName);
        doc.Line(FormatTime(k.CreatedAt, timeZone));
        if (s.ShowWaiter && !string.IsNullOrEmpty(k.WaiterName)) doc.Line($"Waiter: {k.WaiterName}");
        doc.Align("left").Rule('=');

        int? at = null;
        var first = true;
        foreach (var ln in k.Lines)
        {
            if (ln.Course is not null && (first || ln.Course != at))
            {
                at = ln.Course;
                doc.Line($"-- Course {ln.Course} --");
            }
            first = false;
            var seat = ln.Seat is null ? "" : $" [S{ln.Seat}]";
            var head = $"{EscPosDoc.Qty(ln.Qty)} x {ln.Name}{seat}";
            doc.Bold(true);
            // The line total is the unit price for OrderLineId times the quantity: "120" and qty
            // "2" print 240. Lines without a price entry print as plain lines.
            if (s.ShowPrices && o.LinePrices is not null && o.LinePrices.TryGetValue(ln.OrderLineId, out var up))
                doc.Pair(head, EscPosDoc.Money((EscPosDoc.Parse(up) * EscPosDoc.Parse(ln.Qty)).ToString(CultureInfo.InvariantCulture)));
            else doc.Line(head);
            doc.Bold(false);
            // Modifiers and notes each depend on their own setting.
            if (s.ShowModifiers) foreach (var m in ln.Modifiers) doc.Line($"   + {m}");
            if (s.ShowNotes && !string.IsNullOrEmpty(ln.Note)) doc.Line($"   ! {ln.Note}");
        }
        doc.Rule('=');
        if (!string.IsNullOrEmpty(k.Reason)) doc.Line($"Reason: {k.Reason}");
        p.Feed(3).Cut(partial: true);
        return p.Bytes();
    }

    // --------------------------------------------------------------- pre-bill

    public static byte[] PreBill(PreBillDoc b, PreBillPrint s, string paper = "thermal_80",
                                 string? fontSize = null, string timeZone = "Asia/Dhaka")
    {
        var doc = new EscPosDoc(paper, fontSize);
        var p = doc.EscPos;
        doc.Start();

        doc.Align("center").Bold(true).Size(2).Line(b.BusinessName).Size(1).Bold(false);
        if (!string.IsNullOrWhiteSpace(s.Header)) doc.Line(s.Header!);
        doc.Rule();
        doc.Bold(true).Line("BILL").Bold(false);
        var head = new List<string>();
        // Table and order number share one line, two spaces apart. The table part is left out when
        // the setting is off or there is no table.
        if (s.ShowTable && !string.IsNullOrEmpty(b.TableName)) head.Add($"Table {b.TableName}");
        head.Add($"Order #{b.OrderNumber}");
        doc.Line(string.Join("  ", head));
        if (s.ShowWaiter && !string.IsNullOrEmpty(b.WaiterName)) doc.Line($"Waiter: {b.WaiterName}");
        doc.Line(FormatTime(b.PrintedAt, timeZone));

        doc.Align("left").Rule();
        // Each line shows quantity and name on the left and its total on the right.
        foreach (var l in b.Lines)
            doc.Pair($"{EscPosDoc.Qty(l.Qty)} x {l.Name}", EscPosDoc.Money(l.Total));
        doc.Rule();
        doc.Pair("Subtotal", EscPosDoc.Money(b.Subtotal));
        // Service charge and VAT appear only when the setting is on and the amount is non-zero.
        if (s.ShowServiceCharge && NonZero(b.ServiceCharge)) doc.Pair("Service charge", EscPosDoc.Money(b.ServiceCharge));
        if (s.ShowVatBreakdown && NonZero(b.Tax)) doc.Pair("VAT", EscPosDoc.Money(b.Tax));
        doc.Bold(true).Pair($"TOTAL ({b.Currency})", EscPosDoc.Money(b.Total)).Bold(false);
        doc.Rule();
        doc.Align("center");
        if (!string.IsNullOrWhiteSpace(s.Footer)) doc.Line(s.Footer!);
        // This disclaimer prints on every pre-bill regardless of settings.
        doc.Line("Not a tax invoice");
        p.Feed(3).Cut();
        return p.Bytes();
    }

    // ------------------------------------------------------------- x / z report

    /// <summary>
    /// The X / Z report from a <see cref="RegisterSession"/>: a Z report once
    /// the session is closed, an X report while it is still open.
    /// </summary>
    public static byte[] RegisterReport(RegisterReportDoc r, RegisterReportPrint s,
        string paper = "thermal_80", string? fontSize = null, string timeZone = "Asia/Dhaka")
    {
        var session = r.Session;
        // Whether ClosedAt is set decides both the report title and the Closed line.
        var closed = session.ClosedAt is not null;
        var doc = new EscPosDoc(paper, fontSize);
        var p = doc.EscPos;
        doc.Start();

        // The business name stays normal size; only the report title is doubled.
        doc.Align("center").Bold(true).Line(r.BusinessName).Size(2)
           .Line(closed ? "Z REPORT" : "X REPORT").Size(1).Bold(false);
        if (!string.IsNullOrEmpty(r.CashierName)) doc.Line($"Cashier: {r.CashierName}");
        doc.Line($"Opened {FormatTime(session.OpenedAt, timeZone)}");
        if (closed) doc.Line($"Closed {FormatTime(session.ClosedAt, timeZone)}");

        doc.Align("left").Rule();
        doc.Pair("Opening cash", EscPosDoc.Money(session.OpeningCash));

        if (s.ShowPaymentBreakdown)
        {
            foreach (var m in session.Totals)
            {
                // Each payment method gets a bold heading followed by its indented figures.
                doc.Bold(true).Line(m.MethodName).Bold(false);
                doc.Pair("  Received", EscPosDoc.Money(m.Received));
                // Paid out is shown with a leading minus and only when non-zero.
                if (NonZero(m.PaidOut)) doc.Pair("  Paid out", "-" + EscPosDoc.Money(m.PaidOut));
                doc.Pair("  Expected", EscPosDoc.Money(m.Expected));
                // Counted and difference lines need the cash-count setting and a count for that
                // method.
                if (s.ShowCashCount && m.Counted is not null)
                {
                    doc.Pair("  Counted", EscPosDoc.Money(m.Counted));
                    if (NonZero(m.Difference)) doc.Pair("  Difference", EscPosDoc.Money(m.Difference));
                }
            }
            doc.Rule();
        }

        doc.Bold(true).Pair("Expected cash", EscPosDoc.Money(session.ExpectedCash)).Bold(false);
        if (s.ShowCashCount && session.CountedCash is not null)
        {
            doc.Pair("Counted cash", EscPosDoc.Money(session.CountedCash));
            var diff = EscPosDoc.Parse(session.CashDifference);
            // The sign of the difference picks the label and its absolute value is printed: -50
            // prints "Short 50", +20 prints "Over 20", and 0 prints "No difference" with nothing
            // on the right.
            doc.Bold(true).Pair(diff == 0 ? "No difference" : diff < 0 ? "Short" : "Over",
                diff == 0 ? "" : EscPosDoc.Money(Math.Abs(diff).ToString(CultureInfo.InvariantCulture))).Bold(false);
        }

        doc.Rule();
        // The print time is shown so the report can be told apart from later prints of the same
        // session.
        doc.Align("center").Line($"Printed {FormatTime(r.PrintedAt, timeZone)}");
        doc.Line("");
        doc.Line("Signature ____________________");
        p.Feed(3).Cut();
        return p.Bytes();
    }
}

/// <summary>
/// The optional knobs a KOT takes over the bare slip.
/// </summary>
public sealed class KotOptions(KotPrint settings, IDictionary<string, string>? linePrices = null)
{
    /// <summary>The business's kitchen slip settings.</summary>
    public KotPrint Settings { get; } = settings;
    /// <summary>Unit price per <see cref="KotLine.OrderLineId"/>, for the line totals.</summary>
    public IDictionary<string, string>? LinePrices { get; } = linePrices;
}

/// <summary>
/// The pre-bill — the bill a guest asks for before paying. It is not a tax
/// invoice and carries no payment methods.
/// </summary>
public sealed class PreBillDoc
{
    public string BusinessName { get; set; } = "";
    public string? TableName { get; set; }
    public string OrderNumber { get; set; } = "";
    public string? WaiterName { get; set; }
    /// <summary>
    /// Each line prints as "qty x name" with its total on the right.
    /// </summary>
    public List<PreBillLine> Lines { get; set; } = [];
    /// <summary>Exact decimal strings, like every other amount on the slips.</summary>
    public string Subtotal { get; set; } = "0";
    public string ServiceCharge { get; set; } = "0";
    public string Tax { get; set; } = "0";
    public string Total { get; set; } = "0";
    /// <summary>
    /// Printed in the TOTAL label next to the amount.
    /// </summary>
    public string Currency { get; set; } = "BDT";
    /// <summary>
    /// Passed through FormatTime, so a value that will not parse is printed as is.
    /// </summary>
    public string PrintedAt { get; set; } = "";
}

/// <summary>
/// One pre-bill row, with quantity and total kept as strings for EscPosDoc.Qty and Money.
/// </summary>
public sealed class PreBillLine
{
    public string Name { get; set; } = "";
    public string Qty { get; set; } = "1";
    public string Total { get; set; } = "0";
}

/// <summary>What goes on a register report — the shift in numbers, nothing
/// else.</summary>
public sealed class RegisterReportDoc
{
    public string BusinessName { get; set; } = "";
    /// <summary>
    /// Defaults to a new session so the report never starts with a null session.
    /// </summary>
    public RegisterSession Session { get; set; } = new();
    public string? CashierName { get; set; }
    public string PrintedAt { get; set; } = "";
}
