// Part of the stand-in for Autodesk Revit's API (Revit does not run here): rebar handles and their stored constraints.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// A handle of a bar: its ends, its plane, its out-of-plane extent and one edge per shape segment.
    /// </summary>
    public class RebarConstrainedHandle
    {
        private readonly Rebar m_rebar;
        private readonly RebarHandleType m_handleType;
        private readonly int m_edgeNumber;

        internal RebarConstrainedHandle(Rebar rebar, RebarHandleType handleType, int edgeNumber)
        {
            m_rebar = rebar;
            m_handleType = handleType;
            m_edgeNumber = edgeNumber;
        }

        internal RebarConstraint Preferred { get; set; }

        internal bool IsEndHandle => m_handleType == RebarHandleType.StartOfBar || m_handleType == RebarHandleType.EndOfBar;

        public RebarHandleType GetHandleType()
        {
            return m_handleType;
        }

        public int GetEdgeNumber()
        {
            return m_edgeNumber;
        }

        public bool IsEdgeHandle()
        {
            return m_handleType == RebarHandleType.Edge;
        }

        /// <summary>
        /// An end: the plane through it, normal along its segment. The bar plane; the plane of the extent, moved by the array
        /// length along the distribution path; an edge: the plane holding the segment and the bar normal.
        /// </summary>
        public Surface GetHandleSurface()
        {
            RebarShapeDrivenAccessor accessor = m_rebar.GetShapeDrivenAccessor();
            XYZ barStart = m_rebar.GetEndPoint(0);
            switch (m_handleType)
            {
                case RebarHandleType.StartOfBar:
                case RebarHandleType.EndOfBar:
                    int end = m_handleType == RebarHandleType.StartOfBar ? 0 : 1;
                    return Plane.CreateByNormalAndOrigin(m_rebar.GetEndDirection(end), m_rebar.GetEndPoint(end));
                case RebarHandleType.RebarPlane:
                    return Plane.CreateByNormalAndOrigin(accessor.Normal, barStart);
                case RebarHandleType.OutOfPlaneExtent:
                    return Plane.CreateByNormalAndOrigin(accessor.Normal,
                        barStart + accessor.GetDistributionPath().Direction * accessor.ArrayLength);
                default:
                    Curve segment = accessor.Curves[m_edgeNumber];
                    XYZ segmentDirection = (segment.GetEndPoint(1) - segment.GetEndPoint(0)).Normalize();
                    return Plane.CreateByNormalAndOrigin(segmentDirection.CrossProduct(accessor.Normal), segment.GetEndPoint(0));
            }
        }

        /// <summary>
        /// Moves an end point, the whole bar (its plane) or the extent (the array length grows by the move along the path).
        /// </summary>
        public void Move(XYZ vector)
        {
            RebarShapeDrivenAccessor accessor = m_rebar.GetShapeDrivenAccessor();
            List<Curve> curves = accessor.Curves;
            switch (m_handleType)
            {
                case RebarHandleType.StartOfBar:
                    curves[0] = Line.CreateBound(curves[0].GetEndPoint(0) + vector, curves[0].GetEndPoint(1));
                    break;
                case RebarHandleType.EndOfBar:
                    curves[curves.Count - 1] = Line.CreateBound(curves[curves.Count - 1].GetEndPoint(0), curves[curves.Count - 1].GetEndPoint(1) + vector);
                    break;
                case RebarHandleType.RebarPlane:
                    accessor.Curves = curves.Select(c => c.CreateTransformed(Transform.CreateTranslation(vector))).ToList();
                    break;
                case RebarHandleType.OutOfPlaneExtent:
                    accessor.ArrayLength += vector.DotProduct(accessor.GetDistributionPath().Direction);
                    break;
                default:
                    throw new NotSupportedException("The stand-in does not move edges.");
            }
        }
    }

    /// <summary>
    /// A constraint of a handle to another bar or to a surface; it stores what it is given and hands it back.
    /// </summary>
    public class RebarConstraint
    {
        private readonly Rebar m_targetRebar;
        private readonly Surface m_surface;
        private readonly TargetRebarConstraintType m_targetType;
        private readonly int m_targetEdgeNumber;
        private bool m_bindHandleWithTarget;
        private bool m_useClearBarSpacing;
        private bool m_flipped;
        private double m_distanceToTargetRebar;

        internal RebarConstraint(RebarConstrainedHandle handle, Rebar targetRebar, TargetRebarConstraintType targetType, int targetEdgeNumber)
        {
            Handle = handle;
            m_targetRebar = targetRebar;
            m_targetType = targetType;
            m_targetEdgeNumber = targetEdgeNumber;
        }

        private RebarConstraint(RebarConstrainedHandle handle, Surface surface)
        {
            Handle = handle;
            m_surface = surface;
        }

        internal RebarConstrainedHandle Handle { get; }

        /// <summary>
        /// Stores the surface without checking it; Revit's CreateConstraintToSurface rejects a
        /// surface for which IsValidSurfaceToConstraintHandleTo is false.
        /// </summary>
        public static RebarConstraint CreateConstraintToSurface(RebarConstrainedHandle handle, Surface surface)
        {
            return new RebarConstraint(handle, surface);
        }

        public static bool IsValidSurfaceToConstraintHandleTo(RebarConstrainedHandle handle, Surface surface)
        {
            return surface is Plane && handle.IsEndHandle;
        }

        public bool IsToOtherRebar()
        {
            return m_targetRebar != null;
        }

        public bool IsToSurface()
        {
            return m_surface != null;
        }

        /// <summary>
        /// Fixed false here, like IsToCover, TargetIsBarBend and TargetIsHookBend below; in Revit
        /// these report the constraint's actual target.
        /// </summary>
        public bool IsToHostFaceOrCover()
        {
            return false;
        }

        public bool IsToCover()
        {
            return false;
        }

        public bool TargetIsBarBend()
        {
            return false;
        }

        public bool TargetIsHookBend()
        {
            return false;
        }

        public Element GetTargetElement()
        {
            return m_targetRebar;
        }

        public Surface GetSurfaceForConstraintToSurface()
        {
            return m_surface;
        }

        public TargetRebarConstraintType GetTargetRebarConstraintType()
        {
            return m_targetType;
        }

        public int GetTargetRebarEdgeNumber()
        {
            return m_targetEdgeNumber;
        }

        public bool ConstrainsRebarEnds()
        {
            return Handle.IsEndHandle;
        }

        public bool IsBindingHandleWithTarget()
        {
            return m_bindHandleWithTarget;
        }

        public void SetToBindHandleWithTarget(bool bind)
        {
            m_bindHandleWithTarget = bind;
        }

        public bool IsUsingClearBarSpacing()
        {
            return m_useClearBarSpacing;
        }

        public void SetToUseClearBarSpacing(bool useClearBarSpacing)
        {
            m_useClearBarSpacing = useClearBarSpacing;
        }

        public double GetDistanceToTargetRebar()
        {
            return m_distanceToTargetRebar;
        }

        public void SetDistanceToTargetRebar(double distance)
        {
            m_distanceToTargetRebar = distance;
        }

        public void FlipSideForClearBarSpacingZeroDistanceConstraint()
        {
            m_flipped = !m_flipped;
        }

        /// <summary>
        /// The target bar's distribution direction, against it when the side was flipped.
        /// </summary>
        public XYZ GetDirectionFromTargetToConstrainedHandle(bool useAverageDirection)
        {
            // Ignores useAverageDirection and gives the target bar's distribution direction,
            // negated after a flip, wherever the handle lies; Revit works out the direction from
            // the target to the constrained handle.
            XYZ direction = m_targetRebar.GetShapeDrivenAccessor().GetDistributionPath().Direction;
            return m_flipped ? -direction : direction;
        }

        /// <summary>
        /// The stand-in has no host geometry: no constraint is to a host face or cover.
        /// </summary>
        public Face GetTargetHostFaceAndTransform(int targetIndex, Transform transform)
        {
            throw new InvalidOperationException("The constraint is not to a host face.");
        }

        public double GetDistanceToTargetCover()
        {
            throw new InvalidOperationException("The constraint is not to a cover.");
        }

        public double GetDistanceToTargetHostFace()
        {
            throw new InvalidOperationException("The constraint is not to a host face.");
        }
    }

    public class RebarConstraintsManager
    {
        private readonly Rebar m_rebar;
        private readonly List<RebarConstrainedHandle> m_handles = new List<RebarConstrainedHandle>();

        internal RebarConstraintsManager(Rebar rebar, int numberOfSegments)
        {
            m_rebar = rebar;
            foreach (RebarHandleType handleType in new[] { RebarHandleType.StartOfBar, RebarHandleType.EndOfBar, RebarHandleType.RebarPlane,
                RebarHandleType.OutOfPlaneExtent })
            {
                m_handles.Add(new RebarConstrainedHandle(rebar, handleType, -1));
            }
            for (int edge = 0; edge < numberOfSegments; edge++)
            {
                m_handles.Add(new RebarConstrainedHandle(rebar, RebarHandleType.Edge, edge));
            }
        }

        /// <summary>
        /// The bar's handles; a single bar has no out-of-plane extent.
        /// </summary>
        public IList<RebarConstrainedHandle> GetAllHandles()
        {
            return m_handles.Where(h => h.GetHandleType() != RebarHandleType.OutOfPlaneExtent || m_rebar.LayoutRule != RebarLayoutRule.Single)
                .ToList();
        }

        public IList<RebarConstrainedHandle> GetAllConstrainedHandles()
        {
            return GetAllHandles();
        }

        public RebarConstraint GetPreferredConstraintOnHandle(RebarConstrainedHandle handle)
        {
            return handle.Preferred;
        }

        /// <summary>
        /// Same as the preferred constraint here, null when none was set; in Revit the current
        /// constraint is the one in effect, which need not be the preferred one.
        /// </summary>
        public RebarConstraint GetCurrentConstraintOnHandle(RebarConstrainedHandle handle)
        {
            return handle.Preferred;
        }

        public void SetPreferredConstraint(RebarConstraint constraint)
        {
            constraint.Handle.Preferred = constraint;
        }

        public void RemovePreferredConstraintFromHandle(RebarConstrainedHandle handle)
        {
            handle.Preferred = null;
        }

        public void SetPreferredConstraintsToSurfaceForHandles(IList<RebarConstrainedHandle> handles)
        {
            foreach (RebarConstrainedHandle handle in handles)
            {
                handle.Preferred = RebarConstraint.CreateConstraintToSurface(handle, handle.GetHandleSurface());
            }
        }

        /// <summary>
        /// New constraints to the target bar: ends to its ends, plane and extent to its plane and extent, an edge to each of its edges.
        /// </summary>
        public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle, ElementId targetId)
        {
            var candidates = new List<RebarConstraint>();
            if (!(m_rebar.Document.GetElement(targetId) is Rebar target))
            {
                return candidates;
            }
            if (handle.IsEndHandle)
            {
                candidates.Add(new RebarConstraint(handle, target, TargetRebarConstraintType.StartOfBar, -1));
                candidates.Add(new RebarConstraint(handle, target, TargetRebarConstraintType.EndOfBar, -1));
            }
            else if (handle.IsEdgeHandle())
            {
                RebarShape targetShape = (RebarShape)target.Document.GetElement(target.GetShapeId());
                for (int edge = 0; edge < targetShape.NumberOfSegments; edge++)
                {
                    candidates.Add(new RebarConstraint(handle, target, TargetRebarConstraintType.Edge, edge));
                }
            }
            else
            {
                candidates.Add(new RebarConstraint(handle, target, TargetRebarConstraintType.RebarPlane, -1));
                candidates.Add(new RebarConstraint(handle, target, TargetRebarConstraintType.OutOfPlaneExtent, -1));
            }
            return candidates;
        }

        /// <summary>
        /// Always empty here; Revit lists the constraints it could apply to the handle
        /// automatically.
        /// </summary>
        public IList<RebarConstraint> GetAutomaticConstraintCandidatesForHandle(RebarConstrainedHandle handle)
        {
            return new List<RebarConstraint>();
        }

        /// <summary>
        /// An empty body: nothing is recomputed, unlike Revit, which recomputes the bar's
        /// constraints.
        /// </summary>
        public void RecomputeConstraints(bool recomputeAll)
        {
        }
    }
}
