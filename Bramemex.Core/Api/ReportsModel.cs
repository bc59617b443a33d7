/*
 * Response models for the dashboard and the sales, tax and stock-valuation reports. Money and
 * quantity figures are strings defaulting to "0", while counts such as invoices, items and
 * low-stock lines are ints. DashboardInfo nests DashboardKpis, which pairs each current figure
 * with a Previous one, and each report type holds rows plus a totals part.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>
/// Holds a current string figure and a Previous one to compare it against.
/// </summary>
public sealed class KpiValue
{
    public string Value { get; set; } = "0";
    public string Previous { get; set; } = "0";
}

/// <summary>
/// The integer counterpart of KpiValue, used where the KPI is a count.
/// </summary>
public sealed class CountKpi
{
    public int Value { get; set; }
    public int Previous { get; set; }
}

public sealed class DashboardKpis
{
    public KpiValue Sales { get; set; } = new();
    /// <summary>
    /// Invoices is the only count among these KPIs, so it uses CountKpi.
    /// </summary>
    public CountKpi Invoices { get; set; } = new();
    public KpiValue AverageTicket { get; set; } = new();
    public KpiValue GrossProfit { get; set; } = new();
    public KpiValue Expenses { get; set; } = new();
    public KpiValue NetProfit { get; set; } = new();
    public KpiValue Purchases { get; set; } = new();
}

public sealed class DaySales
{
    public string Date { get; set; } = "";
    public string Sales { get; set; } = "0";
    public string Profit { get; set; } = "0";
    public int Invoices { get; set; }
}

/// <summary>
/// A label with an amount, shared by the dashboard's payment-method breakdown and the
/// profit-and-loss and balance-sheet sections.
/// </summary>
public sealed class NamedAmount
{
    public string Name { get; set; } = "";
    public string Amount { get; set; } = "0";
}

public sealed class TopProduct
{
    public string Name { get; set; } = "";
    public string Qty { get; set; } = "0";
    public string Revenue { get; set; } = "0";
}

public sealed class DashboardInfo
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public DashboardKpis Kpis { get; set; } = new();
    public string Receivable { get; set; } = "0";
    public string Payable { get; set; } = "0";
    public string CashInHand { get; set; } = "0";
    public string StockValue { get; set; } = "0";
    public int LowStockCount { get; set; }
    public List<DaySales> SalesByDay { get; set; } = new();
    public List<NamedAmount> ByPaymentMethod { get; set; } = new();
    public List<TopProduct> TopProducts { get; set; } = new();
}

public sealed class SalesReportRow
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public int Invoices { get; set; }
    public string Qty { get; set; } = "0";
    public string Revenue { get; set; } = "0";
    public string Tax { get; set; } = "0";
    public string Cost { get; set; } = "0";
    public string Profit { get; set; } = "0";
    /// <summary>
    /// Margin is the only nullable figure in a row, so readers must handle its absence.
    /// </summary>
    public string? Margin { get; set; }
}

public sealed class SalesReportInfo
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string GroupBy { get; set; } = "day";
    public List<SalesReportRow> Rows { get; set; } = new();
    /// <summary>
    /// Totals reuses the row type, so the totals line has the same columns as each row.
    /// </summary>
    public SalesReportRow Totals { get; set; } = new();
}

public sealed class TaxLine
{
    public string Name { get; set; } = "";
    public string RatePct { get; set; } = "0";
    public string Taxable { get; set; } = "0";
    public string Tax { get; set; } = "0";
}

public sealed class TaxInput
{
    public string Purchases { get; set; } = "0";
    public string Expenses { get; set; } = "0";
    public string Returns { get; set; } = "0";
}

/// <summary>
/// Output holds TaxLine entries, each with a name, rate, taxable amount and tax, while Input splits
/// its figure into purchases, expenses and returns.
/// </summary>
public sealed class TaxReportInfo
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public List<TaxLine> Output { get; set; } = new();
    public TaxInput Input { get; set; } = new();
    public string OutputTotal { get; set; } = "0";
    public string InputTotal { get; set; } = "0";
    public string NetPayable { get; set; } = "0";
}

public sealed class StockValueRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Items { get; set; }
    public string Qty { get; set; } = "0";
    public string CostValue { get; set; } = "0";
    public string RetailValue { get; set; } = "0";
    public string PotentialProfit { get; set; } = "0";
    public string MarginPct { get; set; } = "0";
    /// <summary>
    /// DaysOfStock may be null, unlike the other fields in the row.
    /// </summary>
    public int? DaysOfStock { get; set; }
}

public sealed class StockValueTotals
{
    public string Qty { get; set; } = "0";
    public string CostValue { get; set; } = "0";
    public string RetailValue { get; set; } = "0";
    public string PotentialProfit { get; set; } = "0";
}

/// <summary>
/// Result of StockValuationAsync; Totals has no Items or margin columns, unlike the rows.
/// </summary>
public sealed class StockValuationInfo
{
    public List<StockValueRow> Rows { get; set; } = new();
    public StockValueTotals Totals { get; set; } = new();
}
