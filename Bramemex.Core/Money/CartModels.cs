/*
 * Plain data shapes for working out a cart's money locally. CartInput holds the lines, the
 * order-level charges and the rounding settings, and CartResult holds every derived amount, with
 * one row per line and a breakdown by tax. Amounts, quantities and percentages are all strings,
 * and every result field starts as an empty string until something fills it. CartException reports
 * a failure with a code and, when one line is to blame, that line's id.
 */
using System;
using System.Collections.Generic;

// Cart input/result shapes for local money math. Amounts are carried as strings.
namespace Bramemex.Core.Money
{
    /// <summary>
    /// Carries a machine-readable code and optionally the id of the cart line that caused it.
    /// </summary>
    public sealed class CartException : Exception
    {
        /// <summary>
        /// The message becomes Exception.Message; lineId defaults to null for errors that belong to
        /// the whole cart rather than one line.
        /// </summary>
        public CartException(string code, string message, string? lineId = null) : base(message)
        {
            Code = code;
            LineId = lineId;
        }

        public string Code { get; }
        public string? LineId { get; }
    }

    public sealed class CartLineInput
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Quantities and prices are strings, so decimal values pass through without floating-point
        /// rounding.
        /// </summary>
        public string Qty { get; set; } = "1";
        /// <summary>
        /// With nothing set, a line is quantity "1" at unit price "0" with TaxRatePct "0" and no
        /// discount.
        /// </summary>
        public string UnitPrice { get; set; } = "0";
        public bool PriceIncludesTax { get; set; }
        public string? TaxId { get; set; }
        public string TaxRatePct { get; set; } = "0";
        public Discount? Discount { get; set; }
    }

    /// <summary>
    /// Holds a plain amount string, while line and order discounts use the Discount type.
    /// </summary>
    public sealed class ExtraDiscount
    {
        public string Kind { get; set; } = "other";
        public string? Label { get; set; }
        public string Amount { get; set; } = "0";
    }

    /// <summary>
    /// RatePct defaults to "0", but TaxRatePct stays null when not set, so "no rate given" is kept
    /// apart from a rate of "0".
    /// </summary>
    public sealed class ServiceChargeInput
    {
        public string RatePct { get; set; } = "0";
        public string? TaxRatePct { get; set; }
    }

    /// <summary>
    /// Shipping, Tip, OrderTaxRatePct, ServiceCharge and the order-level discounts stay null unless
    /// set, so "not given" stays distinct from "0". Lines starts as an empty list, never null.
    /// </summary>
    public sealed class CartInput
    {
        public List<CartLineInput> Lines { get; set; } = new();
        public Discount? OrderDiscount { get; set; }
        public List<ExtraDiscount>? ExtraDiscounts { get; set; }
        public string? OrderTaxRatePct { get; set; }
        public string? Shipping { get; set; }
        public Discount? PackingCharge { get; set; }
        public ServiceChargeInput? ServiceCharge { get; set; }
        public string? Tip { get; set; }
        /// <summary>
        /// Number of decimal places money is rounded to; 2 gives values like 10.25.
        /// </summary>
        public int CurrencyDp { get; set; } = 2;
        public string TaxRounding { get; set; } = "line";
        public bool DiscountBeforeTax { get; set; } = true;
        public string RoundOffMethod { get; set; } = "none";
    }

    /// <summary>
    /// Per-line output. Every field is a string and stays empty until set, so an empty value means
    /// the field was never filled, not zero.
    /// </summary>
    public sealed class CartLineResult
    {
        public string Id { get; set; } = "";
        public string Qty { get; set; } = "";
        public string UnitPrice { get; set; } = "";
        public string? TaxId { get; set; }
        public string DiscountPerUnit { get; set; } = "";
        public string UnitPriceExcTax { get; set; } = "";
        public string UnitPriceIncTax { get; set; } = "";
        public string LineDiscountTotal { get; set; } = "";
        public string LineExcTax { get; set; } = "";
        public string LineTax { get; set; } = "";
        public string LineTotal { get; set; } = "";
        public string OrderDiscountShare { get; set; } = "";
        public string NetExcTax { get; set; } = "";
        public string NetTax { get; set; } = "";
        public string TaxRatePct { get; set; } = "";
    }

    /// <summary>
    /// One entry of CartResult.TaxBreakdown; TaxId is nullable, so a row can stand for a rate that
    /// has no tax id.
    /// </summary>
    public sealed class TaxBreakdownRow
    {
        public string? TaxId { get; set; }
        public string RatePct { get; set; } = "";
        public string TaxableAmount { get; set; } = "";
        public string TaxAmount { get; set; } = "";
    }

    /// <summary>
    /// Cart-wide totals. Lines, TaxBreakdown and Warnings start as empty lists, and the money
    /// fields start as empty strings.
    /// </summary>
    public sealed class CartResult
    {
        public List<CartLineResult> Lines { get; set; } = new();
        public string Subtotal { get; set; } = "";
        public string LineDiscountTotal { get; set; } = "";
        public string OrderDiscount { get; set; } = "";
        public string ManualOrderDiscount { get; set; } = "";
        public string ExtraDiscountTotal { get; set; } = "";
        public string TaxableAmount { get; set; } = "";
        public string LineTaxTotal { get; set; } = "";
        public string OrderTax { get; set; } = "";
        public string Shipping { get; set; } = "";
        public string PackingCharge { get; set; } = "";
        public string ServiceCharge { get; set; } = "";
        public string ServiceChargeTax { get; set; } = "";
        public string Tip { get; set; } = "";
        public string TaxTotal { get; set; } = "";
        public string TotalBeforeRound { get; set; } = "";
        public string RoundOff { get; set; } = "";
        public string Total { get; set; } = "";
        public List<TaxBreakdownRow> TaxBreakdown { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }
}
