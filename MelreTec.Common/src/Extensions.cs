using System;
using System.Globalization;

namespace MelreTec.Common
{
    /// <summary>
    /// Number formatting shared by every part: significant-digit text and rounding, and powers of
    /// ten for the report.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The value as text with exactly significantDigits significant digits, trailing zeros kept
        /// to make up the count and no exponent: 0.5 with 3 digits gives "0.500", 1234.5678 with 4
        /// gives "1235", 1.2E-05 with 4 gives "0.00001200". NaN and the infinities give "NaN", "∞"
        /// and "-∞"; values outside decimal range keep the "G" form; a negative value that rounds
        /// to zero gives "0".
        /// </summary>
        public static string ToSignificantDigits(this double value, int significantDigits)
        {
            if (double.IsNaN(value)) return "NaN";
            if (double.IsPositiveInfinity(value)) return "∞";
            if (double.IsNegativeInfinity(value)) return "-∞";
            if (significantDigits < 1)
                return value.ToString(CultureInfo.InvariantCulture);

            // "G" keeps the significant digits; going through decimal drops the exponent and the
            // trailing zeros.
            var rounded = value.ToString("G" + significantDigits, CultureInfo.InvariantCulture);
            if (!decimal.TryParse(rounded, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDecimal))
                return rounded;

            var text = asDecimal.ToString("0.############################", CultureInfo.InvariantCulture);
            var digits = text.Replace(".", "").Replace("-", "").TrimStart('0');

            // Pad with zeros up to the requested count.
            if (significantDigits > digits.Length)
            {
                if (!text.Contains(".")) text = text + ".";
                text = text + new string('0', significantDigits - digits.Length);
            }

            return text != "-0" ? text : "0";
        }

        /// <summary>
        /// The value rounded to significantDigits significant digits: 1234.5678 with 4 gives 1235,
        /// 0.000123456 with 3 gives 0.000123. Zero, NaN and the infinities come back unchanged, as
        /// does any value when significantDigits is below 1.
        /// </summary>
        public static double RoundToSignificantDigits(this double value, int significantDigits)
        {
            if (significantDigits < 1 || value == 0 || double.IsNaN(value) || double.IsInfinity(value))
                return value;

            // The "G" text is the value rounded in decimal; parsing it back gives the nearest double.
            return double.Parse(value.ToString("G" + significantDigits, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value as a mantissa of up to four significant digits times a power of ten, in the
        /// invariant "E" form that reads back as a number: 0.0025 gives "2.5E-3", 1234.5 gives
        /// "1.235E+3".
        /// </summary>
        public static string FormatAs10Power(this decimal value)
        {
            return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
        }
    }
}
