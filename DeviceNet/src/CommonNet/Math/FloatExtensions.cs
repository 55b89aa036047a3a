/*
 * Formats floats with nine significant digits and a dot separator, so parsing the text gives back
 * the same value.
 */
using System.Globalization;

namespace CommonNet.Math
{
    internal static class FloatExtensions
    {
        private const string floatFormat = "G9";

        public static string ToRoundTripString(this float f)
        {
            return f.ToString(floatFormat, CultureInfo.InvariantCulture);
        }
    }
}
