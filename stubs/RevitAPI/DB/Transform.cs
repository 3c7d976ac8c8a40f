// Part of the stand-in for Autodesk Revit's API (Revit does not run here): an affine transform.
using System;

namespace Autodesk.Revit.DB
{
    public class Transform
    {
        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin;
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
        }

        internal XYZ Origin { get; }

        public XYZ BasisX { get; }

        internal XYZ BasisY { get; }

        internal XYZ BasisZ { get; }

        public static Transform Identity => CreateTranslation(XYZ.Zero);

        public static Transform CreateTranslation(XYZ vector)
        {
            return new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        }

        /// <summary>
        /// A rotation by <paramref name="angle"/> about the axis through <paramref name="point"/> (host side).
        /// </summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ unitAxis = axis.Normalize();
            Func<XYZ, XYZ> rotate = (XYZ v) => v * Math.Cos(angle) + unitAxis.CrossProduct(v) * Math.Sin(angle) +
                unitAxis * (unitAxis.DotProduct(v) * (1 - Math.Cos(angle)));
            return new Transform(point - rotate(point), rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ));
        }

        public XYZ OfVector(XYZ vector)
        {
            return BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
        }

        public XYZ OfPoint(XYZ point)
        {
            return Origin + OfVector(point);
        }
    }
}
