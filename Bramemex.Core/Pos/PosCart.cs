using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Core.Pos;

/// <summary>The POS sale being built: items, qty, optional line discount, an
/// order-level discount. Totals come from the shared engine (CartEngine)
/// using the settings' rounding rules; checkout sends the line DISCOUNTS and
/// the server recomputes — `ExpectedTotal` guards any divergence.</summary>
public sealed class PosCart
{
    private readonly SettingsBootstrap _settings;
    public PosCart(SettingsBootstrap settings, PricingRules? pricing = null)
    {
        _settings = settings;
        Pricing = pricing;
    }

    /// <summary>Promos/discount-rules/tiers master data (null when there is none →
    /// static selling prices, no promos).</summary>
    public PricingRules? Pricing { get; set; }
    /// <summary>Acting branch (tier/promo eligibility).</summary>
    public string BranchId { get; set; } = "";
    /// <summary>The selected customer's group (wins over a walk-in default).</summary>
    public string? CustomerGroupId { get; set; }
    private ContactItem? _customer;
    /// <summary>Sale customer. Setting it takes over the customer's group and
    /// re-prices every line in the cart.</summary>
    public ContactItem? Customer
    {
        get => _customer;
        set
        {
            _customer = value;
            CustomerGroupId = value?.CustomerGroupId;
            // Prices are recomputed for every line including ones already carrying a manual
            // discount; the discount percentage itself is kept.
            foreach (var l in Lines) l.UnitPrice = PriceFor(l.Item, l.Unit);
        }
    }
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    public ObservableCollection<PosCartLine> Lines { get; } = new();
    public decimal OrderDiscount { get; set; }
    public bool OrderDiscountIsPercent { get; set; }
    /// <summary>Promotions that applied to the last Totals() call.</summary>
    public List<PromotionDiscount> AppliedPromotions { get; private set; } = new();

    /// <summary>The effective price GROUP for this sale: an assigned
    /// `customers.price_group_id` wins, then the price group mapped to the
    /// customer's GROUP, then the acting branch's walk-in default.</summary>
    private string? PriceGroupId()
    {
        var li = Pricing?.PriceLists;
        if (li == null) return null;
        // A price group assigned directly on the customer wins even if the customer group maps to
        // a different one.
        if (_customer?.PriceGroupId != null) return _customer.PriceGroupId;
        var fromCustomerGroup = li.CustomerGroups.FirstOrDefault(g => g.Id == CustomerGroupId)?.PriceGroupId;
        return fromCustomerGroup ?? li.BranchDefaults.FirstOrDefault(b => b.BranchId == BranchId)?.PriceGroupId;
    }

    /// <summary>Selling price for a variation under the sale's price group.
    /// Unit-priced selling prices are PER BASE UNIT; a sale unit scales the
    /// base-unit price by its `multiplier`, rounded to 4 dp.</summary>
    public decimal PriceFor(PosItem item, UnitItem? unit)
    {
        var baseUnitPrice = PriceFor(item);
        // A missing multiplier means 1; e.g. base 12.5 with multiplier 12 gives 150.0000 for the
        // sale unit.
        return unit != null ? Round4(baseUnitPrice * Dec.Parse(unit.BaseMultiplier ?? "1")) : baseUnitPrice;
    }

    /// <summary>Base-unit price for a variation, under the sale's price group.
    /// Order: price-group entry (a fixed value as is, otherwise a percentage of
    /// the selling price) → customer GROUP adjustment percentage → selling
    /// price. The selling price is the incl-tax one unless the item is priced
    /// tax-exclusive; percentage results are rounded to 4 dp. The customer's
    /// percentage applies only when no price-group entry resolved.</summary>
    public decimal PriceFor(PosItem item)
    {
        var baseP = Dec.Parse(item.TaxType != "exclusive" ? item.SellPriceIncTax : item.SellPrice);
        var li = Pricing?.PriceLists;
        if (li == null) return baseP;
        var group = PriceGroupId();
        var entry = group == null ? null : li.Find(group, item.VariationId);
        if (entry != null)
            return entry.PriceType == "fixed" ? Dec.Parse(entry.Value) : Round4(baseP * Dec.Parse(entry.Value) / 100m);
        var groupAdjust = li.CustomerGroups.FirstOrDefault(g => g.Id == CustomerGroupId)?.AdjustmentPct;
        // The customer-group adjustment is skipped whenever a price-group entry matched, so the
        // two never compound.
        if (string.IsNullOrEmpty(groupAdjust)) return baseP;
        // Adjustment is relative to base, e.g. -10 on 250 gives 225.0000.
        return Round4(baseP * (1m + Dec.Parse(groupAdjust) / 100m));
    }

    private static decimal Round4(decimal d) => Math.Round(d, 4, MidpointRounding.AwayFromZero);

    /// <summary>Returns the existing line when the same variation was added
    /// without a line discount, with the same staff and unit (qty merge).</summary>
    public PosCartLine Add(PosItem item, decimal qty = 1, ServiceStaffOption? staff = null, UnitItem? unit = null)
    {
        // Lines with a manual discount never absorb new quantity, so a discount cannot silently
        // spread to extra units; rule-based discounts don't block merging.
        var existing = Lines.FirstOrDefault(l => l.Item.VariationId == item.VariationId
            && l.DiscountPct == 0m && l.Staff?.Id == staff?.Id && l.Unit?.Id == unit?.Id);
        if (existing != null) { existing.Qty += qty; return existing; }
        var line = new PosCartLine(item) { Qty = qty, UnitPrice = PriceFor(item, unit), Staff = staff, Unit = unit };
        Lines.Add(line);
        return line;
    }

    public void Clear()
    {
        Lines.Clear(); OrderDiscount = 0m; OrderDiscountIsPercent = false;
        // Assigns the field directly so clearing the customer does not re-price lines that are
        // being removed anyway; Pricing and BranchId stay for the next sale.
        _customer = null; CustomerGroupId = null;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on the wire whatever the device locale.
    /// </summary>
    private static string Wire(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>Category ancestor chain for the wire (most specific first,
    /// cycle-safe).</summary>
    private List<string> Ancestors(string? id)
    {
        var chain = new List<string>();
        var parents = Pricing?.CategoryParents ?? new();
        // The Contains check stops a parent loop in master data from spinning forever; the chain
        // ends at the first repeated id.
        while (id != null && !chain.Contains(id)) { chain.Add(id); id = parents.TryGetValue(id, out var p) ? p : null; }
        return chain;
    }

    private PricingLine ToPricingLine(PosCartLine l, string unitPrice) => new()
    {
        Id = l.Key, VariationId = l.Item.VariationId, ProductId = l.Item.ProductId, BrandId = l.Item.BrandId,
        CategoryIds = Ancestors(l.Item.CategoryId), Qty = Wire(l.Qty), UnitPrice = unitPrice
    };

    public RuleContext Context()
    {
        // UTC is sent as the instant while day-of-week and HH:mm use the tenant's local zone,
        // since promo schedules are local.
        var utc = Now();
        TimeZoneInfo tz;
        // An unknown tenant timezone falls back to a fixed UTC+6 zone.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(Pricing?.Timezone ?? "Asia/Dhaka"); }
        catch (Exception) { tz = TimeZoneInfo.CreateCustomTimeZone("bd", TimeSpan.FromHours(6), "bd", "bd"); }
        var local = TimeZoneInfo.ConvertTime(utc, tz);
        return new RuleContext
        {
            BranchId = BranchId, PriceGroupId = PriceGroupId(), CustomerGroupId = CustomerGroupId,
            At = utc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            LocalDayOfWeek = (int)local.DayOfWeek, LocalTime = local.ToString("HH:mm", CultureInfo.InvariantCulture)
        };
    }

    private Discount? LineDiscount(PosCartLine l, RuleContext ctx)
    {
        // A manual line percentage always overrides any automatic discount rule.
        if (l.DiscountPct > 0m) return new Discount { Type = "percent", Value = Wire(l.DiscountPct) };
        if (Pricing == null || Pricing.DiscountRules.Count == 0) return null;
        var rule = PricingEngine.PickRule(Pricing.DiscountRules, ctx, ToPricingLine(l, Wire(l.UnitPrice)));
        return rule == null ? null : new Discount { Type = rule.Type, Value = rule.Value };
    }

    public CartInput ToInput() => ToInput(Context());

    private CartInput ToInput(RuleContext ctx) => new()
    {
        CurrencyDp = _settings.General.CurrencyPrecision,
        TaxRounding = _settings.Tax.TaxRounding,
        DiscountBeforeTax = _settings.Tax.DiscountBeforeTax,
        RoundOffMethod = _settings.Sales.RoundOffMethod,
        Lines = Lines.Select(l => new CartLineInput
        {
            Id = l.Key, Qty = Wire(l.Qty), UnitPrice = Wire(l.UnitPrice), PriceIncludesTax = l.PriceIncludesTax,
            TaxRatePct = l.Item.TaxRatePct, TaxId = l.Item.TaxId, Discount = LineDiscount(l, ctx)
        }).ToList(),
        OrderDiscount = OrderDiscount > 0m ? new Discount { Type = OrderDiscountIsPercent ? "percent" : "fixed", Value = Wire(OrderDiscount) } : null
    };

    public CartResult Totals()
    {
        var ctx = Context();
        var input = ToInput(ctx);
        var first = CartEngine.Calculate(input);
        // Reset before any early return so the bill never shows promotions from an earlier call
        // when the cart has emptied or promos no longer apply.
        AppliedPromotions = new();
        // Promotions are evaluated against the first pass's incl-tax unit prices, so line
        // discounts and rules are already reflected before promos stack on top; skipping the early
        // return here would send an empty promo list to the engine.
        if (Pricing == null || Pricing.Promotions.Count == 0 || Lines.Count == 0) return first;
        // Basis: the line's incl-tax unit price from the first pass; the
        // promotions are then added as extra discounts for a second pass.
        var lines = Lines.Select((l, i) => ToPricingLine(l, first.Lines[i].UnitPriceIncTax)).ToList();
        var promo = PricingEngine.EvaluatePromotions(Pricing.Promotions, lines, ctx, _settings.General.CurrencyPrecision);
        AppliedPromotions = promo.Discounts;
        if (promo.Discounts.Count == 0) return first;
        // The same input, with its already computed line discounts, is reused so the second pass
        // differs from the first only by the promotion amounts.
        input.ExtraDiscounts = promo.Discounts.Select(d => new ExtraDiscount { Kind = "promotion", Label = d.Label, Amount = d.Amount }).ToList();
        return CartEngine.Calculate(input);
    }

    public SaleCreate ToSale(string warehouseId, string? customerId, IEnumerable<SalePaymentInput> payments)
    {
        var totals = Totals();
        return new SaleCreate
        {
            Channel = "pos", WarehouseId = warehouseId, CustomerId = customerId,
            Lines = Lines.Select(l => new SaleLineInput
            {
                VariationId = l.Item.VariationId, Qty = Wire(l.Qty),
                Discount = l.DiscountPct > 0m ? new Discount { Type = "percent", Value = Wire(l.DiscountPct) } : null,
                Serials = l.Serials.Count > 0 ? l.Serials.ToList() : null,
                StaffId = l.Staff?.Id, UnitId = l.Unit?.Id
            }).ToList(),
            Discount = OrderDiscount > 0m ? new Discount { Type = OrderDiscountIsPercent ? "percent" : "fixed", Value = Wire(OrderDiscount) } : null,
            ExpectedTotal = totals.Total,
            Payments = payments.ToList()
        };
    }

    /// <summary>Layout for a sale printed while OFFLINE: the QR is off (its URL
    /// would be dead), so is the customer's total due, and an offline notice
    /// is appended to the footer.</summary>
    private static PrintLayoutConfig? OfflineLayout(PrintLayoutConfig? l)
    {
        // A null layout gets default settings but still carries the offline footer and the QR and
        // total-due switches off.
        var b = l ?? new PrintLayoutConfig();
        return new PrintLayoutConfig
        {
            HeaderText = b.HeaderText,
            FooterText = string.IsNullOrEmpty(b.FooterText) ? "Saved offline - will sync automatically." : $"{b.FooterText}\nSaved offline - will sync automatically.",
            ShowBusinessAddress = b.ShowBusinessAddress, ShowBusinessPhone = b.ShowBusinessPhone,
            ShowVatReg = b.ShowVatReg, ShowCustomer = b.ShowCustomer, ShowDiscount = b.ShowDiscount,
            ShowTaxBreakdown = b.ShowTaxBreakdown, ShowPaid = b.ShowPaid, ShowDue = b.ShowDue,
            ShowQr = false, InvoiceTitle = b.InvoiceTitle, QuotationTitle = b.QuotationTitle,
            ShowUnit = b.ShowUnit, ShowCustomerPhone = b.ShowCustomerPhone, ShowCustomerTotalDue = false
        };
    }

    /// <summary>Everything the Mushak-6.3 printable view needs, in the shared
    /// PrintableInvoice shape the document exporter reads, built from the
    /// cart's computed totals and the offline layout.</summary>
    public PrintableInvoice ToPrintable(string number, DateTimeOffset issuedAt, IEnumerable<(string Method, decimal Amount)> payments, string paper, PrintLayoutConfig? layout = null)
    {
        var totals = Totals();
        var pays = payments.Where(p => p.Amount > 0m).ToList();
        var paid = pays.Sum(p => p.Amount);
        // Due is total minus positive payments only; overpayment makes it negative, which is
        // clamped to zero when printed.
        var due = Dec.Parse(totals.Total) - paid;
        var general = _settings.General;
        // Without a VAT registration number, a typed tax number's own label
        // names box 1.
        var useTaxNumber = string.IsNullOrWhiteSpace(general.VatRegNo)
            && !string.IsNullOrWhiteSpace(_settings.Tax.TaxNumber1);
        return new PrintableInvoice
        {
            Business = new PrintBusiness
            {
                Name = general.BusinessName,
                VatRegLabel = useTaxNumber ? _settings.Tax.TaxNumber1Label ?? "BIN" : "BIN",
                VatRegNo = _settings.Bin(),
                Address = general.Address ?? "",
                Phone = general.Phone ?? "",
                Currency = general.Currency
            },
            Layout = new PrintLayout
            {
                Paper = paper,
                Config = OfflineLayout(layout)
            },
            Customer = new PrintCustomer
            {
                Name = Customer?.Name ?? "Walk-in",
                Phone = Customer?.Phone,
                Address = Customer?.Address?.Text() ?? ""
            },
            // Box 10b: enabled only on a Mushak-6.3 registration.
            Mushak63 = _settings.IsMushak(),
            // Turnover-tax registration.
            Turnover69 = _settings.Vat.Registration == "turnover_tax",
            // Buyer BIN from the customer card.
            VatBuyer = string.IsNullOrWhiteSpace(Customer?.TaxNumber) ? null
                : new PrintVatBuyer { Name = Customer!.BusinessName ?? Customer.Name, Bin = Customer.TaxNumber! },
            Sale = new PrintSale
            {
                Number = number,
                IssuedAt = issuedAt.ToString("o", CultureInfo.InvariantCulture),
                IsWalkIn = Customer == null,
                TaxBreakdown = totals.TaxBreakdown.Where(b => Dec.Parse(b.TaxAmount) != 0m)
                    .Select(b => new PrintTax
                    { Name = $"VAT {Dec.Parse(b.RatePct).ToString("0.##", CultureInfo.InvariantCulture)}%", TaxAmount = b.TaxAmount }).ToList(),
                Lines = Lines.Select(l =>
                {
                    // Matched by Key rather than index; First throws if the engine dropped a line,
                    // so every cart line must appear in the totals.
                    var r = totals.Lines.First(x => x.Id == l.Key);
                    return new PrintLine
                    {
                        ProductName = l.Item.Name,
                        Qty = r.Qty,
                        UnitPriceIncTax = r.UnitPriceIncTax,
                        DiscountPerUnit = r.DiscountPerUnit,
                        LineTotal = r.LineTotal,
                        Note = string.Join(" · ", new[] { l.Unit?.Name,
                            l.Serials.Count > 0 ? "IMEI/SN: " + string.Join(", ", l.Serials) : null }
                            .Where(v => !string.IsNullOrEmpty(v))) is { Length: > 0 } note ? note : null
                    };
                }).ToList(),
                Subtotal = totals.Subtotal,
                DiscountAmount = totals.OrderDiscount,
                TaxAmount = totals.TaxTotal,
                RoundOff = totals.RoundOff,
                Total = totals.Total,
                PaidTotal = paid.ToString(CultureInfo.InvariantCulture),
                DueTotal = (due > 0m ? due : 0m).ToString(CultureInfo.InvariantCulture),
                Payments = pays.Select(p => new PrintPayment { MethodName = p.Method, Amount = p.Amount.ToString(CultureInfo.InvariantCulture) }).ToList()
            }
        };
    }
}
