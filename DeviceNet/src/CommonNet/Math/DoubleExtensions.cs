using System.Globalization;

namespace CommonNet.Math
{
    internal static class DoubleExtensions
    {
        private const string doubleFormat = "G17";

        public static string ToRoundTripString(this double d)
        {
            return d.ToString(doubleFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sine and cosine of an angle in radians, in one call.
        /// </summary>
        public static void SinCos(this double radians, out double sin, out double cos)
        {
            sin = System.Math.Sin(radians);
            cos = System.Math.Cos(radians);
        }
    }
}
