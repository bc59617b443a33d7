/*
 * Rounds a total first to the currency's decimal places. Then, unless the method is "none", it
 * rounds to a multiple of a step by dividing, rounding to a whole number and multiplying back.
 */
using System;

namespace Bramemex.Core.Money
{
    /// <summary>
    /// The shop's round-off rule. Applied once, to the finalised total.
    /// </summary>
    public static class Rounding
    {
        /// <returns>The rounded total and the adjustment made.</returns>
        public static (decimal final, decimal adjustment) Apply(decimal amount, string method, int currencyDp)
        {
            // Start by settling it to the currency's own precision.
            var baseAmount = Dec.Round(amount, currencyDp);

            // Even with no round-off, the adjustment records the change made by settling to
            // currency precision.
            if (method == "none")
                return (baseAmount, baseAmount - amount);

            decimal mult;
            Func<decimal, decimal> r;

            switch (method)
            {
                case "nearest_0_5":
                    mult = 0.5m;
                    r = x => Dec.Round(x, 0);
                    break;
                case "nearest_1":
                    mult = 1m;
                    r = x => Dec.Round(x, 0);
                    break;
                case "nearest_5":
                    mult = 5m;
                    r = x => Dec.Round(x, 0);
                    break;
                case "nearest_10":
                    mult = 10m;
                    r = x => Dec.Round(x, 0);
                    break;
                case "up_1":
                    mult = 1m;
                    r = x => Dec.AwayFromZero(x, 0);
                    break;
                case "down_1":
                    mult = 1m;
                    r = x => Dec.Truncate(x, 0);
                    break;
                // An unrecognised method throws rather than leaving the amount unrounded.
                default:
                    throw new ArgumentException("Unknown round-off method: " + method);
            }

            // Example with nearest_0_5: 12.30 / 0.5 = 24.6, which rounds to 25, giving 12.50 and
            // an adjustment of 0.20. With down_1, 12.70 truncates to 12 instead. The adjustment is
            // measured from the original amount.
            var finalAmount = r(baseAmount / mult) * mult;
            return (finalAmount, finalAmount - amount);
        }
    }
}
