/*
 * Three-component double vector with component-wise addition, scaling by a number and division by
 * a number. Equality compares the components exactly, and the text form is fixed-width and
 * culture-independent. The properties have setters, but the operators never change their operands
 * and always return a new vector.
 */
using System;
using System.Globalization;

namespace CommonNet.Math
{
    /// <summary>
    /// A point or direction in millimetres. A value type, so a copy can be changed without
    /// changing the original (Zenlanix3DMatrix.Rotate relies on this).
    /// </summary>
    internal struct Vector3D : IEquatable<Vector3D>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3D(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        /// <summary>
        /// Uses exact floating-point comparison with no tolerance, so (0.1 + 0.2, 0, 0) is not
        /// equal to (0.3, 0, 0).
        /// </summary>
        public bool Equals(Vector3D other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        /// <summary>
        /// A null or any boxed value that is not a Vector3D gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            return obj is Vector3D other && Equals(other);
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        }

        public static Vector3D operator +(Vector3D v1, Vector3D v2)
        {
            return new Vector3D(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);
        }

        public static Vector3D operator *(Vector3D v1, double v2)
        {
            return new Vector3D(v1.X * v2, v1.Y * v2, v1.Z * v2);
        }

        public static Vector3D operator /(Vector3D v1, double v2)
        {
            // Division by zero throws no exception: the double components follow IEEE rules, so
            // 1/0 gives infinity and 0/0 gives NaN.
            return new Vector3D(v1.X / v2, v1.Y / v2, v1.Z / v2);
        }

        public override string ToString()
        {
            // Each component is padded to 15 characters with six decimals, so 1.5 becomes seven
            // spaces and "1.500000". The invariant culture keeps the separator as '.' on every
            // machine.
            return string.Format(CultureInfo.InvariantCulture, "{0,15:0.000000} {1,15:0.000000} {2,15:0.000000}", X, Y, Z);
        }
    }
}
