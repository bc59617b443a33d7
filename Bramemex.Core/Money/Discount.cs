using System;

namespace Bramemex.Core.Money
{
    public sealed class Discount
    {
        public string Type { get; set; } = "fixed";   // "fixed" | "percent"
        public string Value { get; set; } = "0";      // fixed amount, or percent (0–100)

        /// <summary>Per-unit discount amount, never more than the unit price.</summary>
        public static decimal PerUnit(decimal unitPrice, Discount d)
        {
            if (d == null) return 0m;
            var raw = Dec.Parse(d.Value);
            if (raw < 0) throw new ArgumentException("Discount must not be negative");
            decimal amt = d.Type == "percent" ? unitPrice * Dec.Pct(raw) : raw;
            // The result never exceeds the unit price, so a net unit price cannot go below zero. A
            // percent above 100 is also capped at the price.
            return Math.Min(amt, unitPrice);
        }
    }
}
