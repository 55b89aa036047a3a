namespace CommonNet.Math
{
    internal static class FloatExtensions
    {
        private const string floatFormat = "F9";

        public static string ToRoundTripString(this float f)
        {
            return f.ToString(floatFormat);
        }
    }
}
