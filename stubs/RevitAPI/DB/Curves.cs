// Part of the stand-in for Autodesk Revit's API (Revit does not run here): curves, their projections and curve loops.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);

        /// <summary>
        /// The nearest point of the curve; a bound curve clamps it to its ends.
        /// </summary>
        public abstract IntersectionResult Project(XYZ point);

        public abstract Curve CreateTransformed(Transform transform);

        public abstract void MakeUnbound();

        /// <summary>
        /// A transform whose origin is the point at the parameter and whose BasisX is the tangent there.
        /// </summary>
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);

        internal abstract Curve CreateReversed();
    }

    public class Line : Curve
    {
        private readonly XYZ m_origin;
        private readonly double m_length;
        private bool m_isBound;

        private Line(XYZ origin, XYZ direction, double length, bool isBound)
        {
            m_origin = origin;
            Direction = direction.Normalize();
            m_length = length;
            m_isBound = isBound;
        }

        public XYZ Direction { get; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // No length check: Revit's Line.CreateBound throws when the points are closer than its
            // short-curve tolerance, while this stub accepts any two points.
            return new Line(start, end - start, start.DistanceTo(end), true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            return new Line(origin, direction, 0, false);
        }

        public override XYZ GetEndPoint(int index)
        {
            return index == 0 ? m_origin : m_origin + Direction * m_length;
        }

        public override IntersectionResult Project(XYZ point)
        {
            double parameter = (point - m_origin).DotProduct(Direction);
            if (m_isBound)
            {
                parameter = Math.Max(0, Math.Min(m_length, parameter));
            }
            return new IntersectionResult(m_origin + Direction * parameter);
        }

        public override Curve CreateTransformed(Transform transform)
        {
            return new Line(transform.OfPoint(m_origin), transform.OfVector(Direction), m_length, m_isBound);
        }

        public override void MakeUnbound()
        {
            m_isBound = false;
        }

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double length = normalized ? parameter * m_length : parameter;
            return new Transform(m_origin + Direction * length, normalized ? Direction * m_length : Direction, XYZ.Zero, XYZ.Zero);
        }

        internal override Curve CreateReversed()
        {
            return CreateBound(GetEndPoint(1), GetEndPoint(0));
        }
    }

    /// <summary>
    /// Declared for the code that reads a bend's normal; nothing in the stand-in makes an arc.
    /// </summary>
    public class Arc : Curve
    {
        private Arc()
        {
        }

        public XYZ Normal { get; }

        public override XYZ GetEndPoint(int index) => throw new NotSupportedException("The stand-in makes no arcs.");

        public override IntersectionResult Project(XYZ point) => throw new NotSupportedException("The stand-in makes no arcs.");

        public override Curve CreateTransformed(Transform transform) => throw new NotSupportedException("The stand-in makes no arcs.");

        public override void MakeUnbound() => throw new NotSupportedException("The stand-in makes no arcs.");

        public override Transform ComputeDerivatives(double parameter, bool normalized) =>
            throw new NotSupportedException("The stand-in makes no arcs.");

        internal override Curve CreateReversed() => throw new NotSupportedException("The stand-in makes no arcs.");
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point)
        {
            XYZPoint = point;
        }

        public XYZ XYZPoint { get; }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private List<Curve> m_curves;

        private CurveLoop(IEnumerable<Curve> curves)
        {
            m_curves = curves.ToList();
        }

        public static CurveLoop Create(IList<Curve> curves)
        {
            // Keeps the curves as given; Revit's CurveLoop.Create throws when they do not join end
            // to end, which this stub never checks.
            return new CurveLoop(curves);
        }

        /// <summary>
        /// Reverses the order of the curves and each curve.
        /// </summary>
        public void Flip()
        {
            m_curves = m_curves.Select(c => c.CreateReversed()).Reverse().ToList();
        }

        public IEnumerator<Curve> GetEnumerator()
        {
            return m_curves.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
