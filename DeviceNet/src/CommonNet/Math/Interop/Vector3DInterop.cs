/*
 * Field-only copy of a Vector3D's X, Y and Z, laid out in declared order.
 */
namespace CommonNet.Math.Interop
{
    internal struct Vector3DInterop
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3DInterop(Vector3D vec)
        {
            X = vec.X;
            Y = vec.Y;
            Z = vec.Z;
        }
    }
}
