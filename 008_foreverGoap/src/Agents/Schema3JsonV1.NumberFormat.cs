using System; using System.Numerics; using System.Globalization;
namespace forever.Goap.Agents;
internal static partial class Schema3JsonV1
{
    internal static partial class PortableSchema3NumberV1
    {
        /// <summary>
        /// Shortest decimal that Parse reads back to the same double, nearest one on a tie of
        /// length. Integral values keep ".0" (2 gives "2.0"); below 1e-4 and from 1e16 the
        /// exponent form is used (1e-05, 1e+16).
        /// </summary>
        internal static string Format(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("definition_number_invalid");
            ulong bits = unchecked((ulong)BitConverter.DoubleToInt64Bits(value)); string sign = (bits & SignMask) != 0 ? "-" : ""; bits &= ~SignMask;
            if (bits == 0) return sign + "0.0";
            // Everything below counts in units of 2^-1075, half the smallest subnormal. The rounding
            // interval reaches half a step to each neighbour; below a power of two the step halves.
            int field = (int)(bits >> 52); BigInteger step = field > 1 ? BigInteger.One << (field - 1) : BigInteger.One;
            BigInteger exact = Units(bits) << 1, upper = exact + step, lower = exact - ((bits & FractionMask) == 0 && field > 1 ? step >> 1 : step);
            // Ties round to even when parsed, so the bounds belong to an even significand.
            bool inclusive = (bits & 1) == 0;
            int k = (int)Math.Floor(Math.Log10(value < 0 ? -value : value));
            while (!InRange(1, k, 0, exact, true)) k--;
            while (InRange(1, k + 1, 0, exact, true)) k++;
            for (int digits = 1; ; digits++)
            {
                int scale = k - digits + 1;
                BigInteger numerator = scale >= 0 ? exact : exact * Pow10(-scale), denominator = BigInteger.One << 1075; if (scale > 0) denominator *= Pow10(scale);
                BigInteger low = BigInteger.DivRem(numerator, denominator, out BigInteger remainder), high = low + 1;
                bool lowFits = InRange(low, scale, lower, upper, inclusive), highFits = InRange(high, scale, lower, upper, inclusive);
                if (!lowFits && !highFits) continue;
                int nearer = (2 * remainder).CompareTo(denominator);
                var chosen = lowFits && (!highFits || nearer < 0 || nearer == 0 && low.IsEven) ? low : high;
                return sign + Decimal(chosen.ToString(CultureInfo.InvariantCulture), scale);
            }
        }
        /// <summary>
        /// Writes digits × 10^scale with trailing zeros dropped: ("15", -1) gives "1.5".
        /// </summary>
        private static string Decimal(string digits, int scale)
        {
            while (digits.Length > 1 && digits[digits.Length - 1] == '0') { digits = digits.Substring(0, digits.Length - 1); scale++; }
            int point = digits.Length + scale;
            if (point < -3 || point > 16) return digits.Substring(0, 1) + (digits.Length > 1 ? "." + digits.Substring(1) : "") + "e" + (point - 1 < 0 ? "-" : "+") + Math.Abs(point - 1).ToString("00", CultureInfo.InvariantCulture);
            if (point <= 0) return "0." + new string('0', -point) + digits;
            return point >= digits.Length ? digits + new string('0', point - digits.Length) + ".0" : digits.Substring(0, point) + "." + digits.Substring(point);
        }
    }
}
