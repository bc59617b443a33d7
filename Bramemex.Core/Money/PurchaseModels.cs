using System.Collections.Generic;

namespace Bramemex.Core.Money
{
    /// <summary>
    /// One purchase line. Amounts are decimal strings, like the cart inputs.
    /// </summary>
    public sealed class PurchaseLineInput
    {
        public string Qty { get; set; } = "0";
        /// <summary>
        /// Converts the purchase unit to base units: the result's BaseQty is Qty times Multiplier,
        /// so 2 cases with a multiplier of 12 give 24.
        /// </summary>
        public string Multiplier { get; set; } = "1";
        public string UnitCost { get; set; } = "0";
        public Discount Discount { get; set; }
        public string TaxRatePct { get; set; } = "0";
        public string Weight { get; set; }
    }

    public sealed class PurchaseInput
    {
        public List<PurchaseLineInput> Lines { get; set; } = new List<PurchaseLineInput>();
        public Discount Discount { get; set; }
        public string Shipping { get; set; }
        public List<string> Expenses { get; set; }
        /// <summary>
        /// The basis for spreading shipping and expenses over the lines: "quantity" spreads by base
        /// quantity, "weight" by weight times base quantity, anything else by line net value.
        /// </summary>
        public string Allocation { get; set; }
    }

    public sealed class PurchaseLineResult
    {
        public string BaseQty { get; set; } = "";
        public string DiscountPerUnit { get; set; } = "";
        public string NetUnitCost { get; set; } = "";
        public string TaxPerUnit { get; set; } = "";
        public string LineNet { get; set; } = "";
        public string LineTax { get; set; } = "";
        public string LineTotal { get; set; } = "";
        /// <summary>
        /// The landed cost is the line's share of shipping and expenses less its share of the bill
        /// discount; the final unit cost is line net plus landed cost, per base unit, never below 0.
        /// </summary>
        public string LandedCost { get; set; } = "";
        public string FinalUnitCost { get; set; } = "";
    }

    public sealed class PurchaseResult
    {
        public List<PurchaseLineResult> Lines { get; set; } = new List<PurchaseLineResult>();
        public string Subtotal { get; set; } = "";
        public string TaxTotal { get; set; } = "";
        public string DiscountAmount { get; set; } = "";
        public string Shipping { get; set; } = "";
        public string ExpensesTotal { get; set; } = "";
        public string Total { get; set; } = "";
    }
}
