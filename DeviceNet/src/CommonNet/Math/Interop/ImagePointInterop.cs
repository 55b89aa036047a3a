/*
 * Field-only copy of an ImagePoint's X and Y, laid out in declared order.
 */
namespace CommonNet.Math.Interop
{
    internal struct ImagePointInterop
    {
        public double X;
        public double Y;

        public ImagePointInterop(ImagePoint point)
        {
            X = point.X;
            Y = point.Y;
        }
    }
}
