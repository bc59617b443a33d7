using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bramemex.Core.Money
{
    /// <summary>
    /// Decimal helpers shared by the money engines. Amounts travel as invariant-culture strings.
    /// </summary>
    public static class Dec
    {
        public const int InternalDp = 4;

        /// <summary>
        /// Null or empty reads as 0. The parse ignores the current culture, so "1,5" is never read
        /// as 1.5.
        /// </summary>
        public static decimal Parse(string v)
            => string.IsNullOrEmpty(v) ? 0m
            : decimal.Parse(v, NumberStyles.Number | NumberStyles.AllowExponent,
                            CultureInfo.InvariantCulture);

        // Midpoints round away from zero.
        public static decimal Round(decimal v, int dp)
            => decimal.Round(v, dp, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Cuts toward zero at dp places, for example -1.239 at 2 places gives -1.23.
        /// </summary>
        public static decimal Truncate(decimal v, int dp)
        {
            decimal m = Pow10(dp);
            return decimal.Truncate(v * m) / m;
        }

        /// <summary>Round away from zero at <paramref name="dp"/> decimal places (e.g.
        /// 0.101 at 2dp = 0.11).</summary>
        public static decimal AwayFromZero(decimal v, int dp)
        {
            decimal m = Pow10(dp);
            decimal scaled = v * m;
            decimal t = decimal.Truncate(scaled);
            // Any nonzero fraction moves the value one unit outward, so -0.101 becomes -0.11.
            if (t != scaled) t += Math.Sign(scaled); // away from zero
            return t / m;
        }

        private static decimal Pow10(int dp)
        {
            decimal m = 1m;
            for (int i = 0; i < dp; i++) m *= 10m;
            return m;
        }

        public static decimal Pct(decimal rate) => rate / 100m;

        /// <summary>Boundary serializer: plain decimal string at the given dp.</summary>
        public static string ToMoney(decimal v, int dp = InternalDp)
        {
            decimal r = Round(v, dp);
            // Replaces a negative zero so that it never serializes as "-0.0000".
            if (r == 0m) r = 0m; // no "-0"
            return r.ToString("F" + dp.ToString(CultureInfo.InvariantCulture),
                               CultureInfo.InvariantCulture);
        }

        public static decimal Sum(IEnumerable<decimal> values)
            => values.Aggregate(0m, (a, b) => a + b);

        /// <summary>
        /// Allocate <paramref name="total"/> across items proportionally to
        /// <paramref name="weights"/>, in whole units of <paramref name="dp"/>.
        /// Rounding remainder is added to the LAST non-zero weight.
        /// </summary>
        public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights, int dp)
        {
            decimal roundedTotal = Round(total, dp);
            if (weights.Count == 0) return Array.Empty<decimal>();

            decimal wsum = Sum(weights);
            var parts = new decimal[weights.Count];
            if (wsum == 0m)
            {
                // When every weight is zero, the whole total goes to the last item.
                parts[parts.Length - 1] = roundedTotal;
                return parts;
            }

            int lastNonZero = -1;
            for (int i = weights.Count - 1; i >= 0; i--)
                if (weights[i] != 0m) { lastNonZero = i; break; }

            for (int i = 0; i < weights.Count; i++)
                parts[i] = Round(roundedTotal * weights[i] / wsum, dp);

            decimal rem = roundedTotal - Sum(parts);
            // The remainder is the difference between the rounded total and the sum of rounded
            // parts. For example, 10 over three equal weights gives 3.33, 3.33 and 3.34.
            parts[lastNonZero] += rem;
            return parts;
        }

        /// <summary>
        /// Split <paramref name="total"/> into <paramref name="n"/> equal part payments;
        /// the leftover from truncation goes to the LAST part.
        /// </summary>
        public static decimal[] SplitEqual(decimal total, int n, int dp)
        {
            if (n < 1) throw new ArgumentOutOfRangeException(nameof(n));
            // Each part is truncated and the last part takes the rest. For example, 10 in 3 parts
            // gives 3.33, 3.33 and 3.34.
            decimal roundedTotal = Round(total, dp);
            decimal each = Truncate(roundedTotal / n, dp);

            var parts = Enumerable.Repeat(each, n).ToArray();
            parts[n - 1] = roundedTotal - each * (n - 1);
            return parts;
        }
    }
}
