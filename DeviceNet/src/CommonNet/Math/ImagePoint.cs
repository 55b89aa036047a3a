/*
 * Holds a 2D point of doubles with component-wise arithmetic, length and exact equality. It
 * converts from ImagePointInterop, whose own constructor copies the other way.
 */
using System;
using System.Globalization;
using CommonNet.Math.Interop;

namespace CommonNet.Math
{
    internal struct ImagePoint : IEquatable<ImagePoint>
    {
        public double X { get; set; }
        public double Y { get; set; }

        public ImagePoint(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public ImagePoint(ImagePointInterop point)
            : this(point.X, point.Y)
        {
        }

        /// <summary>
        /// Euclidean length, e.g. (3, 4) gives 5.
        /// </summary>
        public double Length()
        {
            return System.Math.Sqrt(X * X + Y * Y);
        }

        public double LengthSquared()
        {
            return X * X + Y * Y;
        }

        public bool Equals(ImagePoint other)
        {
            return this == other;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;

            if ((Object)this == obj)
                return true;

            // Only a boxed ImagePoint can match, so an ImagePointInterop with the same values
            // returns false.
            return obj.GetType() == GetType() && Equals((ImagePoint)obj);
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public static bool operator ==(ImagePoint v1, ImagePoint v2)
        {
            if ((object)v1 == (object)v2)
                return true;
            else if ((object)v1 == null || (object)v2 == null)
                return false;

            // Exact comparison with no tolerance: a point built from 0.1 + 0.2 differs from one
            // built from 0.3.
            return ((v1.X == v2.X) && (v1.Y == v2.Y));
        }

        public static bool operator !=(ImagePoint obj1, ImagePoint obj2)
        {
            return !(obj1 == obj2);
        }

        public static ImagePoint operator +(ImagePoint v1, ImagePoint v2)
        {
            return new ImagePoint(v1.X + v2.X, v1.Y + v2.Y);
        }

        public static ImagePoint operator -(ImagePoint v1, ImagePoint v2)
        {
            return new ImagePoint(v1.X - v2.X, v1.Y - v2.Y);
        }

        /// <summary>
        /// Element-wise product, not a dot or cross product: (2, 3) * (4, 5) gives (8, 15).
        /// </summary>
        public static ImagePoint operator *(ImagePoint v1, ImagePoint v2)
        {
            return new ImagePoint(v1.X * v2.X, v1.Y * v2.Y);
        }

        public static ImagePoint operator /(ImagePoint v1, ImagePoint v2)
        {
            // IEEE double division, so a zero component gives infinity or NaN rather than an
            // exception.
            return new ImagePoint(v1.X / v2.X, v1.Y / v2.Y);
        }

        /// <summary>
        /// The scalar operators apply one value to both components, e.g. (1, 2) + 0.5 gives (1.5,
        /// 2.5); the point must be the left operand.
        /// </summary>
        public static ImagePoint operator +(ImagePoint v1, double v2)
        {
            return new ImagePoint(v1.X + v2, v1.Y + v2);
        }

        public static ImagePoint operator -(ImagePoint v1, double v2)
        {
            return new ImagePoint(v1.X - v2, v1.Y - v2);
        }

        public static ImagePoint operator *(ImagePoint v1, double v2)
        {
            return new ImagePoint(v1.X * v2, v1.Y * v2);
        }

        public static ImagePoint operator /(ImagePoint v1, double v2)
        {
            return new ImagePoint(v1.X / v2, v1.Y / v2);
        }

        public override string ToString()
        {
            // Each coordinate is right-aligned in 15 characters with six decimals, e.g. X = 1.5
            // prints as seven spaces then 1.500000.
            return string.Format(CultureInfo.InvariantCulture, "{0,15:0.000000} {1,15:0.000000}", X, Y);
        }

    }
}
