// Part of the stand-in for Autodesk Revit's API (Revit does not run here): points, vectors and plane coordinates.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An immutable point or vector.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);

        public static XYZ BasisX => new XYZ(1, 0, 0);

        public static XYZ BasisY => new XYZ(0, 1, 0);

        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ left, XYZ right) => new XYZ(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static XYZ operator -(XYZ left, XYZ right) => new XYZ(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static XYZ operator -(XYZ vector) => new XYZ(-vector.X, -vector.Y, -vector.Z);

        public static XYZ operator *(XYZ vector, double value) => new XYZ(vector.X * value, vector.Y * value, vector.Z * value);

        public static XYZ operator *(double value, XYZ vector) => vector * value;

        public static XYZ operator /(XYZ vector, double value) => new XYZ(vector.X / value, vector.Y / value, vector.Z / value);

        public double GetLength()
        {
            return Math.Sqrt(DotProduct(this));
        }

        /// <summary>
        /// The unit vector of this direction; the zero vector stays zero.
        /// </summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? Zero : this / length;
        }

        public double DotProduct(XYZ other)
        {
            return X * other.X + Y * other.Y + Z * other.Z;
        }

        /// <summary>
        /// CrossProduct is internal in this stub, unlike Revit's XYZ, where it is public.
        /// </summary>
        internal XYZ CrossProduct(XYZ other)
        {
            return new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }

        public double DistanceTo(XYZ other)
        {
            return (this - other).GetLength();
        }

        public bool IsAlmostEqualTo(XYZ other)
        {
            return IsAlmostEqualTo(other, 1e-9);
        }

        public bool IsAlmostEqualTo(XYZ other, double tolerance)
        {
            return DistanceTo(other) <= tolerance;
        }

        /// <summary>
        /// The angle from this vector to <paramref name="right"/>, counter-clockwise about <paramref name="normal"/>, in [0, 2π).
        /// </summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ axis = normal.Normalize();
            XYZ from = this - axis * DotProduct(axis);
            XYZ to = right - axis * right.DotProduct(axis);
            double angle = Math.Atan2(axis.DotProduct(from.CrossProduct(to)), from.DotProduct(to));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
        }
    }

    /// <summary>
    /// Coordinates in a plane.
    /// </summary>
    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }

        public double V { get; }
    }
}
