/*
 * Response models for payments, cheques, account ledgers and the profit-and-loss and balance-sheet
 * statements. Money fields are decimal strings defaulting to "0", so a field the server leaves
 * unfilled still reads as zero, and lists start empty. PaymentItem links to documents through its
 * Allocations, and ChequeItem is keyed by the payment it belongs to.
 */
using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>
/// Ties part of a payment to one document, named by DocType and DocId.
/// </summary>
public sealed class PaymentAllocation
{
    public string DocType { get; set; } = "";
    public string DocId { get; set; } = "";
    /// <summary>
    /// Money is carried as a decimal string, so no binary rounding enters the figure.
    /// </summary>
    public string Amount { get; set; } = "0";
}

public sealed class PaymentItem
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>
    /// "in" marks money received (the default), "out" money paid.
    /// </summary>
    public string Direction { get; set; } = "in";
    public string MethodId { get; set; } = "";
    public string MethodName { get; set; } = "";
    public string Amount { get; set; } = "0";
    public string PaidAt { get; set; } = "";
    public string BusinessDate { get; set; } = "";
    public string? ContactName { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Purpose defaults to "contact" and Status to "posted"; both are free text, not enums.
    /// </summary>
    public string Purpose { get; set; } = "contact";
    public string Status { get; set; } = "posted";
    public List<PaymentAllocation> Allocations { get; set; } = new();
}

/// <summary>
/// Result of AccountLedgerAsync: the account, its opening and closing balances, the debit and
/// credit totals and the ledger rows.
/// </summary>
public sealed class AccountLedgerInfo
{
    public LedgerAccount Account { get; set; } = new();
    public string OpeningBalance { get; set; } = "0";
    public string ClosingBalance { get; set; } = "0";
    public string TotalDebit { get; set; } = "0";
    public string TotalCredit { get; set; } = "0";
    public List<AccountLedgerRow> Rows { get; set; } = new();
}

/// <summary>
/// Result of ProfitLossAsync; each section is a list of NamedAmount lines with its total kept as a
/// separate string, and From and To hold the period.
/// </summary>
public sealed class ProfitLossInfo
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public List<NamedAmount> Income { get; set; } = new();
    public List<NamedAmount> CostOfSales { get; set; } = new();
    public List<NamedAmount> Expenses { get; set; } = new();
    public string TotalIncome { get; set; } = "0";
    public string TotalCostOfSales { get; set; } = "0";
    public string GrossProfit { get; set; } = "0";
    public string TotalExpenses { get; set; } = "0";
    public string NetProfit { get; set; } = "0";
}

/// <summary>
/// Result of BalanceSheetAsync, built from the same NamedAmount lines; Balanced is a flag filled
/// from the response, not computed here.
/// </summary>
public sealed class BalanceSheetInfo
{
    public string AsOf { get; set; } = "";
    public List<NamedAmount> Assets { get; set; } = new();
    public List<NamedAmount> Liabilities { get; set; } = new();
    public List<NamedAmount> Equity { get; set; } = new();
    public string TotalAssets { get; set; } = "0";
    public string TotalLiabilities { get; set; } = "0";
    public string TotalEquity { get; set; } = "0";
    /// <summary>
    /// Profit not yet closed into equity; TotalEquity, and so Balanced, already counts it.
    /// </summary>
    public string CurrentProfit { get; set; } = "0";
    public bool Balanced { get; set; }
}

/// <summary>
/// Returned by ChequesAsync and ChequeActionAsync; PaymentId is the value ChequeActionAsync puts in
/// its URL.
/// </summary>
public sealed class ChequeItem
{
    public string PaymentId { get; set; } = "";
    public string PaymentNumber { get; set; } = "";
    public string Direction { get; set; } = "in";
    public string Amount { get; set; } = "0";
    public string ReceivedOn { get; set; } = "";
    public string? ContactName { get; set; }
    public string? ChequeNo { get; set; }
    public string? BankName { get; set; }
    public string? ChequeDate { get; set; }
    /// <summary>
    /// Status defaults to "pending", and the deposit, clearing and bounce fields default to null.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? DepositAccountId { get; set; }
    public string? DepositAccountName { get; set; }
    public string? ClearedOn { get; set; }
    public string? BounceReason { get; set; }
    public int Version { get; set; }
}
