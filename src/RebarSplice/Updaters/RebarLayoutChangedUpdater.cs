/*
 * Keeps spliced rebar sets in step after an edit. When two bars next to each other in one splice
 * chain were both modified, it finds which side of the first bar's plane the second bar lies on.
 * For one of two combinations of that side and the splice's parallel-to-distribution-path flag, it
 * rewrites splice info on both bars, and then it rearranges the pair. Execute treats the modified
 * ids as a work list, pulling each bar's chain from SpliceUtils and removing ids as they are
 * handled. The remaining members return the id, name, priority and an empty information string
 * that Revit asks an IUpdater for.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using RebarSplice.Utils;
using System.Collections.Generic;
using System.Linq;
using System;

namespace RebarSplice.Updaters
{
    /// <summary>
    /// Updater that checks if rebar's layout has been changed
    /// and, if so, checks and fixes the splice if needed
    /// </summary>
    class RebarLayoutChangedUpdater : IUpdater
    {
        /// <summary>
        /// Shared by all instances: each constructor call overwrites it and GetUpdaterId returns
        /// it, so an instance must be built before the id is read.
        /// </summary>
        static UpdaterId m_updaterId;

        public RebarLayoutChangedUpdater(AddInId id)
        {
            // The GUID is fixed, so every construction with the same add-in id yields the same
            // updater id.
            m_updaterId = new UpdaterId(id, new Guid("9E78E0AC-C90F-47AD-B848-FDB9840282F6"));
        }

        public void Execute(UpdaterData data)
        {
            Document doc = data.GetDocument();
            if (doc == null)
            {
                return;
            }
            // Copied into a mutable list that serves as a queue: ids are removed as bars are
            // handled, and the outer loop runs until it is empty.
            var modifiedElementIds = data.GetModifiedElementIds().ToList();

            while (modifiedElementIds.Count > 0)
            {
                var modifiedRebar = doc.GetElement(modifiedElementIds[0]) as Rebar;
                if (modifiedRebar == null)
                {
                    return;
                }
                // The code treats neighbouring entries of this id list as candidate spliced pairs,
                // left at i and right at i + 1.
                var barsInSplice = SpliceUtils.generateChainOfSplices(modifiedRebar);


                // A chain of one bar has no partner to arrange, so its id is only dropped from the
                // queue.
                if (barsInSplice.Count == 1)
                {
                    modifiedElementIds.Remove(barsInSplice[0]);
                    continue;
                }

                for (int i = 0; i < barsInSplice.Count; i++)
                {
                    // An id missing from the queue is either unmodified or already handled, so it
                    // is skipped.
                    if (!modifiedElementIds.Contains(barsInSplice[i]))
                    {
                        continue;
                    }

                    modifiedElementIds.Remove(barsInSplice[i]);

                    if (doc.GetElement(barsInSplice[i]) is not Rebar leftRebar)
                    {
                        continue;
                    }

                    // A pair is processed only when both bars were modified. The current id is
                    // already removed, so at the next index the right bar becomes the left bar of
                    // the following pair.
                    if (i + 1 >= barsInSplice.Count || !modifiedElementIds.Contains(barsInSplice[i + 1]))
                    {
                        continue;
                    }

                    var rightRebar = doc.GetElement(barsInSplice[i + 1]) as Rebar;
                    // Only pairs sharing a layout rule other than Single or NumberWithSpacing are
                    // adjusted.
                    if (leftRebar.LayoutRule != rightRebar.LayoutRule
                        || leftRebar.LayoutRule == RebarLayoutRule.Single
                        || leftRebar.LayoutRule == RebarLayoutRule.NumberWithSpacing)
                    {
                        continue;
                    }

                    //whichever end that is not being altered, its splice relates to the first rebar
                    int idxOfSpliceInFirst = 0;

                    // Finds the splice on left that joins right. End 0 is tried first, and end 1
                    // is used if end 0 has no splice or joins another bar. idxOfSpliceInFirst
                    // records which end was chosen.
                    Autodesk.Revit.DB.Structure.RebarSplice spliceInFirst = leftRebar.GetRebarSplice(0);

                    if (spliceInFirst == null
                        || spliceInFirst.ConnectedRebarId != rightRebar.Id)
                    {
                        idxOfSpliceInFirst = 1;
                        spliceInFirst = leftRebar.GetRebarSplice(1);
                    }

                    if (spliceInFirst == null)
                    {
                        continue;
                    }

                    //check parallelity to shape driven accessor frame of first
                    bool parallelToDistributionPath = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(spliceInFirst);

                    var firstDistributionPath = leftRebar.GetShapeDrivenAccessor().GetDistributionPath();

                    // Each bar's reference point is the start of the first centerline curve of bar
                    // position 0, taken with hooks and bend radii suppressed.
                    var firstMidCurve = leftRebar.GetCenterlineCurves(false,
                                                                    true,
                                                                    true,
                                                                    MultiplanarOption.IncludeAllMultiplanarCurves,
                                                                    0)[0];


                    var firstEndPoint = firstMidCurve.GetEndPoint(0);


                    var secondMidCurve = rightRebar.GetCenterlineCurves(false,
                                                                      true,
                                                                      true,
                                                                      MultiplanarOption.IncludeAllMultiplanarCurves,
                                                                      0)[0];
                    var secondEndPoint = secondMidCurve.GetEndPoint(0);

                    var firstBarPlane = Plane.CreateByNormalAndOrigin(leftRebar.GetShapeDrivenAccessor().Normal, firstEndPoint);

                    //bars lying in the same plane need no arrangement
                    firstBarPlane.Project(secondEndPoint, out UV uv, out double dist);
                    if (MathComparisonUtils.IsAlmostZero(dist))
                    {
                        continue;
                    }

                    //end point of second on first's plane
                    var projectionBarPlaneSecond = firstBarPlane.Origin + (firstBarPlane.XVec * uv.U + firstBarPlane.YVec * uv.V);
                    // Unit vector from second's point projected onto first's plane to second's
                    // actual point, showing which side of the plane second lies on. Its dot
                    // product with first's distribution direction gives sign 1 along the path, -1
                    // against it, and 0 only when exactly perpendicular, which skips the reset
                    // below.
                    var vectorBetweenPlanes = (secondEndPoint - projectionBarPlaneSecond).Normalize();
                    int sign = Math.Sign(firstDistributionPath.Direction.DotProduct(vectorBetweenPlanes));

                    //bar planes need adjusting
                    if ((sign == 1 && parallelToDistributionPath)
                        || (sign == -1 && !parallelToDistributionPath))
                    {
                        //set both info
                        ReinfUtilitiesWrapper.SetSpliceInfo(leftRebar,
                                                            rightRebar.Id,
                                                            idxOfSpliceInFirst,
                                                            sign == 1 ? !parallelToDistributionPath : parallelToDistributionPath,
                                                            spliceInFirst.SpliceTypeId,
                                                            spliceInFirst.SplicePosition);

                        //if other end has another rebar splice engaged, we need to make sure it is still valid and optimal.
                        if (leftRebar.GetRebarSplice(1 - idxOfSpliceInFirst) != null)
                        {
                            // 1 - idxOfSpliceInFirst is the opposite end of left. In both
                            // combinations that reach this branch the ternary gives false: sign 1
                            // with parallel true gives !true, and sign -1 with parallel false
                            // gives false.
                            ReinfUtilitiesWrapper.SetSpliceInfo(leftRebar,
                                                                leftRebar.GetRebarSplice(1 - idxOfSpliceInFirst).ConnectedRebarId,
                                                                1 - idxOfSpliceInFirst,
                                                                sign == 1 ? !parallelToDistributionPath : parallelToDistributionPath,
                                                                leftRebar.GetRebarSplice(1 - idxOfSpliceInFirst).SpliceTypeId,
                                                                leftRebar.GetRebarSplice(1 - idxOfSpliceInFirst).SplicePosition);
                        }

                        // Re-read after SetSpliceInfo, so the flag used for right's splices and
                        // for arrangeRebar comes from the updated splice.
                        spliceInFirst = leftRebar.GetRebarSplice(idxOfSpliceInFirst);
                        parallelToDistributionPath = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(spliceInFirst);

                        for (int j = 0; j < 2; j++)
                        {
                            var spliceInSecondLoop = rightRebar.GetRebarSplice(j);
                            if (spliceInSecondLoop != null)
                            {
                                // Each existing splice of right, at either end, gets the opposite
                                // of the refreshed flag.
                                ReinfUtilitiesWrapper.SetSpliceInfo(rightRebar,
                                   spliceInSecondLoop.ConnectedRebarId,
                                   j,
                                   !parallelToDistributionPath,
                                   spliceInSecondLoop.SpliceTypeId,
                                   spliceInSecondLoop.SplicePosition);
                            }
                        }
                    }

                    // Runs for every pair not skipped above, whether or not splice info was reset.
                    SpliceUtils.arrangeRebar(leftRebar,
                                             rightRebar,
                                             parallelToDistributionPath ? BarAlternatingCondition.OOPEMovesUp : BarAlternatingCondition.OOPEMovesDown,
                                             false);
                }
            }
        }

        public string GetAdditionalInformation()
        {
            // An empty string offers Revit no extra information about this updater.
            return "";
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Rebar;
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        public string GetUpdaterName()
        {
            return "Rebar Layout Updater";
        }
    }
}
