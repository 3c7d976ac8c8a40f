// Part of the working replacement for ReinforcementUtilities, a library of the add-in's maker: geometry helpers.
using System;
using Autodesk.Revit.DB;

namespace ReinforcementUtilities
{
    public static class MathUtils
    {
        public static bool isStrictlyLessThan(double first, double second)
        {
            return MathComparisonUtils.IsLessThan(first, second);
        }

        /// <summary>
        /// The point where the line, taken as unbound, meets the plane; null when they are parallel.
        /// </summary>
        public static XYZ IntersectWithLine(Plane plane, Line line)
        {
            double along = plane.Normal.DotProduct(line.Direction);
            if (MathComparisonUtils.IsAlmostZero(along))
            {
                return null;
            }
            XYZ linePoint = line.GetEndPoint(0);
            return linePoint + line.Direction * (plane.Normal.DotProduct(plane.Origin - linePoint) / along);
        }

        public static bool IsParallelTo(XYZ first, XYZ second)
        {
            return MathComparisonUtils.IsAlmostEqual(Math.Abs(first.Normalize().DotProduct(second.Normalize())), 1.0);
        }
    }
}
