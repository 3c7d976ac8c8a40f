// Part of the working replacement for ReinforcementUtilities, a library of the add-in's maker: splice info and constraint matching.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace ReinforcementUtilities
{
    public static class ReinfUtilitiesWrapper
    {
        /// <summary>
        /// Sets the splice at that end of the bar.
        /// </summary>
        public static void SetSpliceInfo(Rebar rebar, ElementId connectedRebarId, int barEnd, bool spliceDirParallelToDistribPath,
            ElementId spliceTypeId, RebarSplicePosition splicePosition)
        {
            rebar.SetRebarSplice(barEnd,
                new RebarSplice(rebar, barEnd, connectedRebarId, spliceDirParallelToDistribPath, spliceTypeId, splicePosition));
        }

        public static void SetNullSpliceInfo(Rebar rebar, int barEnd)
        {
            rebar.SetRebarSplice(barEnd, null);
        }

        public static bool IsSpliceDirectionParallelToDistributionPath(RebarSplice splice)
        {
            return splice.SpliceDirParallelToDistribPath;
        }

        /// <summary>
        /// The candidate with the same target type (and, for an edge, the same target edge), or null.
        /// </summary>
        public static RebarConstraint FindMatchingTargetConstraint(RebarConstraint constraint, IList<RebarConstraint> candidates)
        {
            return candidates.FirstOrDefault(c => c.GetTargetRebarConstraintType() == constraint.GetTargetRebarConstraintType() &&
                (c.GetTargetRebarConstraintType() != TargetRebarConstraintType.Edge ||
                 c.GetTargetRebarEdgeNumber() == constraint.GetTargetRebarEdgeNumber()));
        }
    }
}
