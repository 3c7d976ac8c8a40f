// Part of the stand-in for Autodesk Revit's API (Revit does not run here): splices, their options, geometry and utilities.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.Structure
{
    public interface IRebarSpliceServer : IExternalServer
    {
        IList<ElementId> SpliceRebar(Document document, ElementId rebarToSplit, RebarSpliceOptions spliceOptions,
            IList<RebarSpliceGeometry> splicePoints);

        ElementId UnifyRebars(Document doc, ElementId firstRebar, ElementId secondRebar);

        bool TransformLapPosition(Document doc, ElementId sourceRebarId, int sourceEnd, ElementId targetRebarId, int targetEnd,
            Transform transform);

        void UpdateShiftedBarInSplice(Document document, ElementId rebarId, int barEnd);
    }

    /// <summary>
    /// The splice at one end of a bar, as ReinforcementUtilities sets it.
    /// </summary>
    public class RebarSplice
    {
        private readonly Rebar m_sourceRebar;

        internal RebarSplice(Rebar sourceRebar, int sourceRebarEnd, ElementId connectedRebarId, bool spliceDirParallelToDistribPath,
            ElementId spliceTypeId, RebarSplicePosition splicePosition)
        {
            m_sourceRebar = sourceRebar;
            SourceRebarEnd = sourceRebarEnd;
            ConnectedRebarId = connectedRebarId;
            SpliceDirParallelToDistribPath = spliceDirParallelToDistribPath;
            SpliceTypeId = spliceTypeId;
            SplicePosition = splicePosition;
        }

        public ElementId ConnectedRebarId { get; }

        public int SourceRebarEnd { get; }

        public ElementId SpliceTypeId { get; }

        public RebarSplicePosition SplicePosition { get; }

        public bool SpliceDirParallelToDistribPath { get; }

        /// <summary>
        /// The end of the connected bar whose splice points back to this bar, else its end nearest to this bar's spliced end.
        /// </summary>
        public int ConnectedRebarEnd
        {
            get
            {
                if (!(m_sourceRebar.Document.GetElement(ConnectedRebarId) is Rebar connected))
                {
                    return -1;
                }
                for (int end = 0; end < 2; end++)
                {
                    RebarSplice splice = connected.GetRebarSplice(end);
                    if (splice != null && splice.ConnectedRebarId == m_sourceRebar.Id)
                    {
                        return end;
                    }
                }
                XYZ splicedEnd = m_sourceRebar.GetEndPoint(SourceRebarEnd);
                return connected.GetEndPoint(1).DistanceTo(splicedEnd) < connected.GetEndPoint(0).DistanceTo(splicedEnd) ? 1 : 0;
            }
        }

        /// <summary>
        /// Normal along this bar's end segment; origin on the splice plane: halfway between the two spliced end points for
        /// MiddleOfGap, the spliced end that is a bar's start (end 0, the start of the lap) for BeginOfGap, and the spliced end
        /// that is a bar's end (end 1, the end of the lap) for EndOfGap.
        /// </summary>
        public RebarSpliceGeometry GetRebarSpliceGeometry()
        {
            var connected = (Rebar)m_sourceRebar.Document.GetElement(ConnectedRebarId);
            XYZ sourceEnd = m_sourceRebar.GetEndPoint(SourceRebarEnd);
            XYZ connectedEnd = connected.GetEndPoint(ConnectedRebarEnd);
            int endOnPlane = SplicePosition == RebarSplicePosition.BeginOfGap ? 0 : 1;
            XYZ origin = SplicePosition == RebarSplicePosition.MiddleOfGap ? (sourceEnd + connectedEnd) / 2
                : SourceRebarEnd == endOnPlane ? sourceEnd : connectedEnd;
            return new RebarSpliceGeometry(origin, m_sourceRebar.GetEndDirection(SourceRebarEnd));
        }
    }

    public class RebarSpliceGeometry
    {
        public RebarSpliceGeometry(XYZ origin, XYZ normal)
        {
            SpliceOrigin = origin;
            SpliceNormal = normal;
        }

        public XYZ SpliceOrigin { get; }

        public XYZ SpliceNormal { get; }
    }

    public class RebarSpliceOptions
    {
        public RebarSpliceOptions(Document document, ElementId spliceTypeId, RebarSplicePosition splicePosition)
        {
            SpliceTypeId = spliceTypeId;
            SplicePosition = splicePosition;
        }

        public ElementId SpliceTypeId { get; }

        public RebarSplicePosition SplicePosition { get; }
    }

    public static class RebarSpliceUtils
    {
        /// <summary>
        /// None when the plane through the splice origin, normal to the splice normal, cuts one of the bar's lines strictly
        /// between its ends.
        /// </summary>
        public static RebarSpliceError CanRebarBeSpliced(Rebar rebar, RebarSpliceOptions spliceOptions, RebarSpliceGeometry spliceGeometry)
        {
            // A null bar gives SplicePlaneDoesNotCutBar in this stub, where Revit's API throws an
            // ArgumentNullException for a null argument.
            if (rebar == null)
            {
                return RebarSpliceError.SplicePlaneDoesNotCutBar;
            }
            XYZ normal = spliceGeometry.SpliceNormal.Normalize();
            foreach (Curve curve in rebar.GetShapeDrivenAccessor().Curves.Where(c => c is Line))
            {
                double startSide = (curve.GetEndPoint(0) - spliceGeometry.SpliceOrigin).DotProduct(normal);
                double endSide = (curve.GetEndPoint(1) - spliceGeometry.SpliceOrigin).DotProduct(normal);
                if ((startSide < -1e-9 && endSide > 1e-9) || (startSide > 1e-9 && endSide < -1e-9))
                {
                    return RebarSpliceError.None;
                }
            }
            return RebarSpliceError.SplicePlaneDoesNotCutBar;
        }

        /// <summary>
        /// The bar and every bar reached through splices, in chain order. The chain starts at the end bar whose plane, extent and
        /// edge handles have no preferred constraint to another bar of the chain (the lower id when both or neither have none).
        /// </summary>
        public static IList<ElementId> GetSpliceChain(Rebar rebar)
        {
            Document document = rebar.Document;
            List<Rebar> Neighbours(Rebar bar) => new[] { 0, 1 }.Select(bar.GetRebarSplice).Where(s => s != null)
                .Select(s => document.GetElement(s.ConnectedRebarId) as Rebar).Where(b => b != null).ToList();

            var members = new List<Rebar> { rebar };
            for (int index = 0; index < members.Count; index++)
            {
                members.AddRange(Neighbours(members[index]).Where(b => !members.Any(m => m.Id == b.Id)));
            }
            var memberIds = new HashSet<ElementId>(members.Select(b => b.Id));
            bool IsMain(Rebar bar) => !bar.GetRebarConstraintsManager().GetAllHandles().Any(h =>
                h.GetHandleType() != RebarHandleType.StartOfBar && h.GetHandleType() != RebarHandleType.EndOfBar &&
                h.Preferred != null && h.Preferred.IsToOtherRebar() && h.Preferred.GetTargetElement().Id != bar.Id &&
                memberIds.Contains(h.Preferred.GetTargetElement().Id));

            List<Rebar> ends = members.Where(b => Neighbours(b).Select(n => n.Id).Distinct().Count() <= 1).ToList();
            if (ends.Count == 0)
            {
                ends = members;
            }
            List<Rebar> mainEnds = ends.Where(IsMain).ToList();
            Rebar current = (mainEnds.Count == 1 ? mainEnds : ends).OrderBy(b => b.Id.Value).First();

            var chain = new List<ElementId>();
            while (current != null)
            {
                chain.Add(current.Id);
                current = Neighbours(current).FirstOrDefault(b => !chain.Contains(b.Id));
            }
            return chain;
        }

        /// <summary>
        /// The stand-in has no annotations: nothing to transfer.
        /// </summary>
        public static void TransferAnnotationsBetweenRebars(Document document, IList<ElementId> sourceRebarIds,
            IList<ElementId> targetRebarIds, bool removeFromSource, bool copyTags)
        {
        }
    }
}
