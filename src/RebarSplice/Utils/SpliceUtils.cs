/*
 * Splits a Revit rebar into two lapped parts, merges two lapped bars back into one, and keeps the
 * surrounding splice chain consistent: constraints between bar handles, which side each bar sits
 * on (out-of-plane alternation), recorded splice info and lap lengths. computeBarAndSpliceInfo
 * works out which of two bars lies at each end of a reference bar, and at which of its own ends.
 * That BarAndSpliceInfo then drives transferConstraintsFromOriginalToSplit, connectSplittedRebars
 * and removeEndTreatmentBetweenSpliceBars, and, inside UnifyRebars,
 * transferConstraintsToUnifiedRebar and connectUnifiedBarToChain. All state lives in the Revit
 * Document, and many steps call Regenerate so that the next geometry or constraint read sees the
 * previous change, so their order matters. Chains come from generateChainOfSplices, which reverses
 * the API order; only snapMainBarAsSpliceChain uses the API order directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ReinforcementUtilities;

namespace RebarSplice.Utils
{
    using Autodesk.Revit.DB.Structure;

    /// <summary>
    /// Static, and its first two methods take 'this Rebar', so they can be called as extension
    /// methods on any Rebar where this namespace is visible.
    /// </summary>
    static internal class SpliceUtils
    {
        /// <summary>
        /// Remove the constraints set on visible bars to enable the further modification of those rebars from existing code.
        /// After the process, model regenerate may be needed.
        /// </summary>
        /// <param name="rebar">Rebar to process.</param>
        public static void removePreferredConstraints(this Rebar rebar)
        {
            // A null rebar is ignored: nothing is changed and no regeneration happens.
            if (rebar == null) {
                return;
            }
            RebarConstraintsManager rcManager = rebar.GetRebarConstraintsManager();
            // Only handles that currently carry a constraint are listed, so unconstrained handles
            // are never touched.
            IList<RebarConstrainedHandle> handles = rcManager.GetAllConstrainedHandles();
            foreach (RebarConstrainedHandle handle in handles) {
                // The preferred constraint is cleared handle by handle; the handles themselves
                // stay, and each call affects a single handle, so the loop order does not matter.
                rcManager.RemovePreferredConstraintFromHandle(handle);
            }
            // Regenerates at once, so a caller that reads geometry or constraints next sees the
            // unconstrained state.
            rebar.Document.Regenerate();
        }

        /// <summary>
        /// Remove all the moved rebars made before for our own rebar.
        /// </summary>
        /// <param name="rebar">Rebar to process.</param>
        public static void resetMovedBars(this Rebar rebar)
        {
            // A null rebar returns without any work.
            if (rebar == null) {
                return;
            }
            // Every bar position from 0 to NumberOfBarPositions - 1 is reset; a set with a single
            // position gets exactly one call.
            for (int pos = 0; pos < rebar.NumberOfBarPositions; pos++) {
                rebar.ResetMovedBarTransform(pos);
            }
        }

        /// <summary>
        /// For a reference bar and two pieces (in UnifyRebars, the merged bar and the two old
        /// bars), finds which piece lies at the reference bar's start and which at its end, and
        /// which of each piece's own ends (0 or 1) sits there. Returns null when any bar is null, a
        /// centerline is empty, the pieces' planes are not parallel, the bar type cannot be read,
        /// or no arrangement fits. An existing splice between the pieces is used first; otherwise
        /// the pieces are matched by end points and lap length.
        /// </summary>
        public static BarAndSpliceInfo? computeBarAndSpliceInfo(Rebar rebar, ElementId spliceTypeId, Rebar split1, Rebar split2)
        {
            if (split1 == null || split2 == null || rebar == null) {
                return null;
            }
            // Centerlines of bar position 0 with hooks suppressed and bend radii suppressed, so
            // the first curve starts at end 0 and the last curve finishes at end 1.
            IList<Curve> curves1 = split1.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            IList<Curve> curves2 = split2.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            IList<Curve> curvesOrig = rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            // Any empty centerline makes the end-point lookups below impossible, so null is
            // returned.
            if (curves1.Count == 0 || curves2.Count == 0 || curvesOrig.Count == 0) {
                return null;
            }
            /*
             * It may happen that the gaps are not exactly the same at both ends of the bar if the frame orientation is "vertical"
             * (relative plane in the shape and start/end positions are not the same).
             * If that happens, we silently correct the second bar in order to be at the same gap
             */
            Plane relPlaneFirstBar = Plane.CreateByNormalAndOrigin(split1.GetShapeDrivenAccessor().Normal, curves1[0].GetEndPoint(0));
            // Each piece's plane passes through that piece's first point with its shape normal;
            // comparing the two planes detects a second piece lying on a parallel but offset
            // plane.
            Plane relPlaneSecondBar = Plane.CreateByNormalAndOrigin(split2.GetShapeDrivenAccessor().Normal, curves2[0].GetEndPoint(0));
            double prodScal = relPlaneFirstBar.Normal.DotProduct(relPlaneSecondBar.Normal);
            // The absolute dot product accepts normals that are parallel or opposite: (0,0,1)
            // against (0,0,-1) gives -1 and is accepted. Any tilt between the planes returns null.
            if (!MathComparisonUtils.IsAlmostEqual(Math.Abs(prodScal), 1.0)) {
                return null;
            }
            /* New normals are the same. Now verify OOP shift is the same */
            UV UVPtInRelPlaneFirstBar;
            // Plane.Project gives the in-plane UV of the second piece's origin and its distance
            // from the first plane.
            double dObjToPlaneFirstBar;
            relPlaneFirstBar.Project(relPlaneSecondBar.Origin, out UVPtInRelPlaneFirstBar, out dObjToPlaneFirstBar);
            // When the origin is off the plane, only the local list curves2 is translated into the
            // first plane; the Revit element is not moved. Example: an origin 0.1 off the plane
            // projects to a point 0.1 away, and the normalized difference times 0.1 brings every
            // curve back onto the plane.
            if (!MathComparisonUtils.IsAlmostZero(dObjToPlaneFirstBar)) {
                // Rebuilds the 3D foot point from the UV coordinates using the plane's XVec and
                // YVec axes.
                XYZ projOfStartLocCrv2InPlane1 = relPlaneFirstBar.Origin + UVPtInRelPlaneFirstBar.U * relPlaneFirstBar.XVec + UVPtInRelPlaneFirstBar.V * relPlaneFirstBar.YVec;
                XYZ vectTranslation = dObjToPlaneFirstBar * (projOfStartLocCrv2InPlane1 - relPlaneSecondBar.Origin).Normalize();
                Transform transform = Transform.CreateTranslation(vectTranslation);
                for (int colIndex = 0; colIndex < curves2.Count; colIndex++) {
                    curves2[colIndex] = curves2[colIndex].CreateTransformed(transform);
                }
            }
            /* Find which bar end is at start and which bar end is at end (that is, which is the original and which is the new */
            XYZ startPointBar1 = curves1[0].GetEndPoint(0);
            // Outer points of each bar: the start of its first curve is end 0 and the end of its
            // last curve is end 1, for both pieces and for the reference bar.
            XYZ endPointBar1 = curves1[curves1.Count - 1].GetEndPoint(1);
            XYZ startPointBar2 = curves2[0].GetEndPoint(0);
            XYZ endPointBar2 = curves2[curves2.Count - 1].GetEndPoint(1);
            XYZ startPointOrigBar = curvesOrig[0].GetEndPoint(0);
            XYZ endPointOrigBar = curvesOrig[curvesOrig.Count - 1].GetEndPoint(1);

            /*
             * Once we know the relative disposition of both split parts and the original bar, we know which bar is at start and which one
             * is at end, as well as their extremal endings with the original bar.
             */
            BarAndSpliceInfo info = new BarAndSpliceInfo();
            // m_doc and m_barId always describe the reference bar; the remaining fields describe
            // the pieces.
            info.m_doc = rebar.Document;
            info.m_barId = rebar.Id;

            // A missing bar type returns null, since the lap length below comes from it.
            RebarBarType rbt = rebar.Document.GetElement(rebar.GetTypeId()) as RebarBarType;
            if (rbt == null) {
                return null;
            }

            // gap is the lap length of this splice type for the reference bar's type; the
            // geometric cases expect the two pieces to overlap by exactly this length.
            double gap = rbt.GetLapLength(spliceTypeId);

            // A splice on either end of split1 that names split2 selects the splice-driven branch;
            // split2's own splices are not read here.
            if ((split1.GetRebarSplice(0) != null && split1.GetRebarSplice(0).ConnectedRebarId == split2.Id) ||
                (split1.GetRebarSplice(1) != null && split1.GetRebarSplice(1).ConnectedRebarId == split2.Id))
            {
                /*
                 * If splice exists, start and end are splice begin and end. Depends on the connected ends.
                 */
                Tuple<int, int> connectionEnds = null;

                // End 0 is tested first, so if both ends of split1 name split2 the start splice
                // wins. connectionEnds holds (split1 end, split2 end) joined by that splice.
                if (split1.GetRebarSplice(0) != null && split1.GetRebarSplice(0).ConnectedRebarId == split2.Id) {
                    connectionEnds = new Tuple<int, int>(0, split1.GetRebarSplice(0).ConnectedRebarEnd);
                } else {
                    connectionEnds = new Tuple<int, int>(1, split1.GetRebarSplice(1).ConnectedRebarEnd);
                }

                // The joined ends leave the opposite ends free, and those free ends must coincide
                // with the reference bar's start and end, tried in both orders. Example for (0,0):
                // split1's end 1 at the reference start and split2's end 1 at the reference end
                // make split1 the start piece with free end 1.
                if (connectionEnds.Item1 == 0 && connectionEnds.Item2 == 0) {
                    if (endPointBar1.IsAlmostEqualTo(startPointOrigBar) && endPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                        info.m_barAtStart = split1.Id;
                        info.m_barEndAtStart = 1;
                        info.m_barAtEnd = split2.Id;
                        info.m_barEndAtEnd = 1;
                        return info;
                    } else if (endPointBar1.IsAlmostEqualTo(endPointOrigBar) && endPointBar2.IsAlmostEqualTo(startPointOrigBar)) {
                        info.m_barAtStart = split2.Id;
                        info.m_barEndAtStart = 1;
                        info.m_barAtEnd = split1.Id;
                        info.m_barEndAtEnd = 1;
                        return info;
                    }
                } else if (connectionEnds.Item1 == 0 && connectionEnds.Item2 == 1) {
                    // For (0,1), split1 is free at its end 1 and split2 at its end 0; the
                    // assignments record exactly those free ends.
                    if (endPointBar1.IsAlmostEqualTo(startPointOrigBar) && startPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                        info.m_barAtStart = split1.Id;
                        info.m_barEndAtStart = 1;
                        info.m_barAtEnd = split2.Id;
                        info.m_barEndAtEnd = 0;
                        return info;
                    } else if (endPointBar1.IsAlmostEqualTo(endPointOrigBar) && startPointBar2.IsAlmostEqualTo(startPointOrigBar)) {
                        info.m_barAtStart = split2.Id;
                        info.m_barEndAtStart = 0;
                        info.m_barAtEnd = split1.Id;
                        info.m_barEndAtEnd = 1;
                        return info;
                    }
                } else if (connectionEnds.Item1 == 1 && connectionEnds.Item2 == 0) {
                    // For (1,0), split1 is free at its end 0 and split2 at its end 1.
                    if (startPointBar1.IsAlmostEqualTo(startPointOrigBar) && endPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                        info.m_barAtStart = split1.Id;
                        info.m_barEndAtStart = 0;
                        info.m_barAtEnd = split2.Id;
                        info.m_barEndAtEnd = 1;
                        return info;
                    } else if (startPointBar1.IsAlmostEqualTo(endPointOrigBar) && endPointBar2.IsAlmostEqualTo(startPointOrigBar)) {
                        info.m_barAtStart = split2.Id;
                        info.m_barEndAtStart = 1;
                        info.m_barAtEnd = split1.Id;
                        info.m_barEndAtEnd = 0;
                        return info;
                    }
                } else if (connectionEnds.Item1 == 1 && connectionEnds.Item2 == 1) {
                    // For (1,1), both pieces are free at their end 0.
                    if (startPointBar1.IsAlmostEqualTo(startPointOrigBar) && startPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                        info.m_barAtStart = split1.Id;
                        info.m_barEndAtStart = 0;
                        info.m_barAtEnd = split2.Id;
                        info.m_barEndAtEnd = 0;
                        return info;
                    } else if (startPointBar1.IsAlmostEqualTo(endPointOrigBar) && startPointBar2.IsAlmostEqualTo(startPointOrigBar)) {
                        info.m_barAtStart = split2.Id;
                        info.m_barEndAtStart = 0;
                        info.m_barAtEnd = split1.Id;
                        info.m_barEndAtEnd = 0;
                        return info;
                    }
                }

                // When a splice exists but neither ordering fits, null is returned without trying
                // the geometric cases.
                return null;
            }

            if (startPointBar1.IsAlmostEqualTo(startPointOrigBar) || endPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                // So split1 < startBar and endBar < split2
                XYZ directionStartBar = ((curves1[curves1.Count - 1] as Line).Direction).Normalize();
                // First geometric case, both pieces running the same way as the reference bar. The
                // outer test uses ||, so one matching outer point is enough to try the lap check.
                // split2's start is projected onto the unbound line along split1's last leg and
                // must sit gap back from split1's end, within a fixed absolute tolerance. Example:
                // split1 ends at (6,0,0) running along +X with gap 2, so split2 must start near
                // (4,0,0).
                Line startDirection = Line.CreateUnbound(endPointBar1, directionStartBar);
                IntersectionResult result = startDirection.Project(startPointBar2);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(endPointBar1 - (directionStartBar * gap), 0.0005233832795)) {
                    // Match: split1 is at the reference start with free end 0, and split2 is at
                    // the reference end with free end 1.
                    info.m_barAtStart = split1.Id;
                    info.m_barEndAtStart = 0;
                    info.m_barAtEnd = split2.Id;
                    info.m_barEndAtEnd = 1;
                    return info;
                }
            } if (startPointBar1.IsAlmostEqualTo(startPointOrigBar) || startPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                //  So split1 < startBar and startBar < split2
                XYZ directionStartBar = ((curves1[curves1.Count - 1] as Line).Direction).Normalize();
                // Like the first case, but split2 runs backward, so its end point rather than its
                // start must sit gap back from split1's end; split2's free end is then 0.
                Line startDirection = Line.CreateUnbound(endPointBar1, directionStartBar);
                IntersectionResult result = startDirection.Project(endPointBar2);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(endPointBar1 - (directionStartBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split1.Id;
                    info.m_barEndAtStart = 0;
                    info.m_barAtEnd = split2.Id;
                    info.m_barEndAtEnd = 0;
                    return info;
                }
            } if (endPointBar1.IsAlmostEqualTo(startPointOrigBar) || endPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                // So endBar < split1 and endBar < split2
                XYZ directionEndBar = ((curves1[0] as Line).Direction).Normalize();
                // split1 runs backward, so its start is the spliced end and its first leg points
                // away from the lap; split2's start must lie gap ahead of split1's start along
                // that leg. split1's free end is then 1.
                Line endDirection = Line.CreateUnbound(startPointBar1, directionEndBar);
                IntersectionResult result = endDirection.Project(startPointBar2);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(startPointBar1 + (directionEndBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split1.Id;
                    info.m_barEndAtStart = 1;
                    info.m_barAtEnd = split2.Id;
                    info.m_barEndAtEnd = 1;
                    return info;
                }
            } if (endPointBar1.IsAlmostEqualTo(startPointOrigBar) || startPointBar2.IsAlmostEqualTo(endPointOrigBar)) {
                // So endBar < split1 and startBar < split2
                XYZ directionEndBar = ((curves1[0] as Line).Direction).Normalize();
                // Both pieces run backward: split2's end point is tested against the same point,
                // and the free ends recorded are 1 for split1 and 0 for split2.
                Line endDirection = Line.CreateUnbound(startPointBar1, directionEndBar);
                IntersectionResult result = endDirection.Project(endPointBar2);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(startPointBar1 + (directionEndBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split1.Id;
                    info.m_barEndAtStart = 1;
                    info.m_barAtEnd = split2.Id;
                    info.m_barEndAtEnd = 0;
                    return info;
                }
            } if (startPointBar2.IsAlmostEqualTo(startPointOrigBar) || endPointBar1.IsAlmostEqualTo(endPointOrigBar)) {
                // So split1 > startBar and endBar > split2
                XYZ directionStartBar = ((curves2[curves2.Count - 1] as Line).Direction).Normalize();
                // The next four cases repeat the same tests with the roles swapped: split2 is
                // taken as the piece at the reference start and the lap is measured along split2's
                // legs. Here both pieces run forward.
                Line startDirection = Line.CreateUnbound(endPointBar2, directionStartBar);
                IntersectionResult result = startDirection.Project(startPointBar1);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(endPointBar2 - (directionStartBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split2.Id;
                    info.m_barEndAtStart = 0;
                    info.m_barAtEnd = split1.Id;
                    info.m_barEndAtEnd = 1;
                    return info;
                }
            } if (startPointBar2.IsAlmostEqualTo(startPointOrigBar) || startPointBar1.IsAlmostEqualTo(endPointOrigBar)) {
                // So split1 > startBar and startBar > split2
                XYZ directionStartBar = ((curves2[curves2.Count - 1] as Line).Direction).Normalize();
                // split2 forward and split1 backward: split1's end point must sit gap back from
                // split2's end.
                Line startDirection = Line.CreateUnbound(endPointBar2, directionStartBar);
                IntersectionResult result = startDirection.Project(endPointBar1);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(endPointBar2 - (directionStartBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split2.Id;
                    info.m_barEndAtStart = 0;
                    info.m_barAtEnd = split1.Id;
                    info.m_barEndAtEnd = 0;
                    return info;
                }
            } if (endPointBar2.IsAlmostEqualTo(startPointOrigBar) || endPointBar1.IsAlmostEqualTo(endPointOrigBar)) {
                // So endBar > split1 and endBar > split2
                XYZ directionEndBar = ((curves2[0] as Line).Direction).Normalize();
                // split2 backward and split1 forward: split1's start must sit gap ahead of
                // split2's start along split2's first leg.
                Line endDirection = Line.CreateUnbound(startPointBar2, directionEndBar);
                IntersectionResult result = endDirection.Project(startPointBar1);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(startPointBar2 + (directionEndBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split2.Id;
                    info.m_barEndAtStart = 1;
                    info.m_barAtEnd = split1.Id;
                    info.m_barEndAtEnd = 1;
                    return info;
                }
            } if (endPointBar2.IsAlmostEqualTo(startPointOrigBar) || startPointBar1.IsAlmostEqualTo(endPointOrigBar)) {
                // So endBar > split1 and startBar > split2
                XYZ directionEndBar = ((curves2[0] as Line).Direction).Normalize();
                // Both pieces backward: split1's end point is checked against split2's start moved
                // by gap along split2's first leg.
                Line endDirection = Line.CreateUnbound(startPointBar2, directionEndBar);
                IntersectionResult result = endDirection.Project(endPointBar1);
                if (result != null && result.XYZPoint.IsAlmostEqualTo(startPointBar2 + (directionEndBar * gap), 0.0005233832795)) {
                    info.m_barAtStart = split2.Id;
                    info.m_barEndAtStart = 1;
                    info.m_barAtEnd = split1.Id;
                    info.m_barEndAtEnd = 0;
                    return info;
                }
            }
            // Reached when no ordering passes both the end-point test and the lap test.
            return null;
        }

        /// <summary>
        /// Returns the bar ends used to connect two given bars. This function doesn't take into account whether the bars are splitted.
        /// </summary>
        /// <param name="firstRebar">First bar to identify the splice between the pair of bars.</param>
        /// <param name="secondRebar">Second bar to identify the splice between the pair of bars. Order of bars is irrelevant.</param>
        /// <returns>Pair of bar ends that are used as splice between the bars.</returns>
        public static SplitEndConnection getSplitEndConnection(Rebar firstRebar, Rebar secondRebar)
        {
            // Null input yields InvalidConnection rather than an exception.
            if (firstRebar == null || secondRebar == null) {
                return SplitEndConnection.InvalidConnection;
            }
            RebarSplice firstBarSpliceStart = firstRebar.GetRebarSplice(0);
            RebarSplice firstBarSpliceEnd = firstRebar.GetRebarSplice(1);
            RebarSplice secondBarSpliceStart = secondRebar.GetRebarSplice(0);
            RebarSplice secondBarSpliceEnd = secondRebar.GetRebarSplice(1);
            // A connection counts only when both bars record it: each flag needs the splice at
            // that end to name the other bar. If only one side records the splice, the result is
            // InvalidConnection.
            bool firstBarStartConnected = firstBarSpliceStart != null && firstBarSpliceStart.ConnectedRebarId == secondRebar.Id;
            bool firstBarEndConnected = firstBarSpliceEnd != null && firstBarSpliceEnd.ConnectedRebarId == secondRebar.Id;
            bool secondBarStartConnected = secondBarSpliceStart != null && secondBarSpliceStart.ConnectedRebarId == firstRebar.Id;
            bool secondBarEndConnected = secondBarSpliceEnd != null && secondBarSpliceEnd.ConnectedRebarId == firstRebar.Id;
            
            // Pairs are tested in a fixed order; the first word is firstRebar's end and the second
            // is secondRebar's. Example: firstRebar's end splice naming secondRebar, plus
            // secondRebar's start splice naming firstRebar, gives EndStart. If several flags hold,
            // the earliest matching pair wins.
            if (firstBarStartConnected && secondBarStartConnected) {
                return SplitEndConnection.StartStart;
            } else if (firstBarStartConnected && secondBarEndConnected) {
                return SplitEndConnection.StartEnd; 
            } else if (firstBarEndConnected && secondBarStartConnected) {
                return SplitEndConnection.EndStart;
            } else if (firstBarEndConnected && secondBarEndConnected) {
                return SplitEndConnection.EndEnd;
            }
            return SplitEndConnection.InvalidConnection;
        }

        /// <summary>
        /// Compute vector of curves for firstRebarCurves and secondRebarCurves. Removing the part of the rebar that is used by the splice 
        /// and dividing the bar from rebar constraint aplication point on rebar curve to that point
        /// </summary>
        /// <param name="rebarToSplit">Rebar to be splitted.</param>
        /// <param name="spliceOptions">Splice configuration for new rebars to be created.</param>
        /// <param name="inputSplitPnt">Point that split graph for rebar curve.</param>
        /// <param name="firstRebarCurves">Curves for portion in start.</param>
        /// <param name="secondRebarCurves">Curves for portion in end.</param>
        public static bool ComputeSplitCurves(Rebar rebarToSplit, RebarSpliceOptions spliceOptions, XYZ inputSplitPnt, 
            out IList<Curve> firstRebarCurves, out IList<Curve> secondRebarCurves)
        {
            // The outputs are created before any check, so callers get empty lists rather than
            // null on a false return.
            firstRebarCurves = new List<Curve>();
            secondRebarCurves = new List<Curve>();

            if (rebarToSplit == null) {
                return false;
            }

            // A missing bar type fails the split, since the lap length cannot be read without it.
            RebarBarType rbt = rebarToSplit.Document.GetElement(rebarToSplit.GetTypeId()) as RebarBarType;
            if (rbt == null) {
                return false;
            }

            // gap is the lap length for the requested splice type; it becomes the overlap between
            // the two new pieces.
            double gap = rbt.GetLapLength(spliceOptions.SpliceTypeId);
            IList<Curve> totalCurves = rebarToSplit.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);

            // Search state: the index of the leg nearest the split point, its distance and its
            // foot point. An index of -1 means nothing has been found yet.
            int indexCurveToDivide = -1;
            double dMinDist = Double.MaxValue;
            XYZ pointOnCurveClosest = null;
            for (int i = 0; i < totalCurves.Count; i++) {
                // Only Line legs are candidates; other curve types are skipped. IsLessThan keeps
                // the earlier leg when two legs are equally close.
                if (totalCurves[i] is Line) {
                    IntersectionResult resultProj = totalCurves[i].Project(inputSplitPnt);
                    if (resultProj != null) {
                        double dDist = resultProj.XYZPoint.DistanceTo(inputSplitPnt);
                        if (MathComparisonUtils.IsLessThan(dDist, dMinDist)) {
                            indexCurveToDivide = i;
                            dMinDist = dDist;
                            pointOnCurveClosest = resultProj.XYZPoint;
                        }
                    }
                }
            }
            // No straight leg gave a projection, so no split is possible.
            if (indexCurveToDivide == -1 || pointOnCurveClosest == null) {
                return false;
            }

            /*
             * Take the curves that are wholes
             */
            for (int i = 0; i < indexCurveToDivide; i++) {
                // Legs wholly before the divided leg go to the first piece and legs after it go to
                // the second, in their original order.
                firstRebarCurves.Add(totalCurves[i]);
            }
            for (int i = indexCurveToDivide + 1; i < totalCurves.Count; i++) {
                secondRebarCurves.Add(totalCurves[i]);
            }

            /*
             * Divide the curve that contains the split point
             */

            XYZ curveToDivideEnd = pointOnCurveClosest;
            // Both cut points start at the foot point. This is what remains if SplicePosition is
            // none of the three handled values, in which case the pieces do not overlap.
            XYZ curveToDivideStart = pointOnCurveClosest;

            // The pieces overlap by gap around the foot point according to SplicePosition. Example
            // on a leg from (0,0,0) to (10,0,0), point at x=5, gap 2: MiddleOfGap gives the first
            // piece up to x=6 and the second from x=4; EndOfGap gives 5 and 3; BeginOfGap gives 7
            // and 5. A bound Line's Direction is a unit vector, so gap stays in model length.
            switch (spliceOptions.SplicePosition) {
                case RebarSplicePosition.MiddleOfGap:
                    curveToDivideEnd = pointOnCurveClosest + (gap / 2) * ((totalCurves[indexCurveToDivide] as Line).Direction);
                    curveToDivideStart = pointOnCurveClosest - (gap / 2) * ((totalCurves[indexCurveToDivide] as Line).Direction);
                    break;
                case RebarSplicePosition.EndOfGap:
                    curveToDivideEnd = pointOnCurveClosest;
                    curveToDivideStart = pointOnCurveClosest - gap * ((totalCurves[indexCurveToDivide] as Line).Direction);
                    break;
                case RebarSplicePosition.BeginOfGap:
                    curveToDivideEnd = pointOnCurveClosest + gap * ((totalCurves[indexCurveToDivide] as Line).Direction);
                    curveToDivideStart = pointOnCurveClosest;
                    break;
            }

            // The first piece ends with the leg from its start to the forward cut. The second
            // piece begins with the leg from the backward cut to the leg end, inserted at index 0
            // so its legs stay in order.
            firstRebarCurves.Add(Line.CreateBound(totalCurves[indexCurveToDivide].GetEndPoint(0), curveToDivideEnd));
            secondRebarCurves.Insert(0, Line.CreateBound(curveToDivideStart, totalCurves[indexCurveToDivide].GetEndPoint(1)));

            // At this point each list holds at least the piece of the divided leg, so the result
            // is true whenever the search above succeeded.
            return firstRebarCurves.Count > 0 && secondRebarCurves.Count > 0;
        }

        /// <summary>
        /// Restores all the constraints in the situation in which a rebar previously in a splice chain is removed.
        /// The constraints are restored as the chain was just after the removal, but the new rebar is not involved in 
        /// the constraint recovery process, and it's left as the default construction. New constraint should be applied
        /// after this procedure.
        /// </summary>
        /// <param name="sourceRebar">Old rebar in the chain to be removed.</param>
        /// <param name="sourceBarNeighborEnd">Old rebar end that was in connection with the new rebar.</param>
        /// <param name="newRebar">New rebar to insert in splice chain in substitution of old rebar.</param>
        /// <param name="newBarEnd">New rebar end to be connected with sourceBarNeighborEnd.</param>
        /// <param name="barUp">Positioning of bar in chain (true = up, false = down).</param>
        public static void fixSplicingToNeighbor(Rebar sourceRebar, int sourceBarNeighborEnd, Rebar newRebar, int newBarEnd,
            Boolean barUp)
        {
            /*
             * First of all, decide whether the new rebar has the same orientation than the old rebar or not
             * There are different cases:
             * sourceBarNeighborEnd = 1, newBarEnd = 0 . Same orientation if sourceRebar has start-start constraint at the connected splice in sourceBarNeighborEnd
             * sourceBarNeighborEnd = 1, newBarEnd = 1; sourceBarNeighborEnd = 0, newBarEnd = 0 . Same orientation if sourceRebar has start-end constraints at the connected splice in sourceBarNeighborEnd.
             * sourceBarNeighborEnd = 0, newBarEnd = 1 . Same orientation if sourceRebar has end-end constraint at the connected splice in sourceBarNeighborEnd
             */
            
            bool invSignNewRebarConstraints = (sourceBarNeighborEnd != newBarEnd);

            /*
             * The neighbor it's predefined. It is connected by sourceRebar so that it's known the relationship between 
             * the neighbor rebar and the source rebar
             */
            RebarSplice sourceBarConnectedSplice = sourceRebar.GetRebarSplice(sourceBarNeighborEnd);
            // invSignNewRebarConstraints above is true when the ends differ (for example, old end
            // 1 replaced by new end 0); the loop below then swaps start-of-bar and end-of-bar
            // targets. The neighbor is whatever the old bar's splice at sourceBarNeighborEnd
            // names; without that splice nothing is done.
            if (sourceBarConnectedSplice == null) {
                return;
            }

            // The neighbor must still exist as a Rebar; otherwise the chain is left as it is.
            Rebar neighborRebar = sourceRebar.Document.GetElement(sourceBarConnectedSplice.ConnectedRebarId) as Rebar;
            if (neighborRebar == null) {
                return;
            }

            // Finds the neighbor's end that points back at the old bar, end 0 before end 1. If the
            // neighbor does not record the splice, -1 remains and the method returns without
            // changes.
            int neighborEnd = -1;
            if (neighborRebar.GetRebarSplice(0) != null && neighborRebar.GetRebarSplice(0).ConnectedRebarId == sourceRebar.Id) {
                neighborEnd = 0;
            } else if (neighborRebar.GetRebarSplice(1) != null && neighborRebar.GetRebarSplice(1).ConnectedRebarId == sourceRebar.Id) {
                neighborEnd = 1;
            }

            if (neighborEnd == -1) {
                return;
            }

            RebarConstraintsManager neighborRebarCstMgr = neighborRebar.GetRebarConstraintsManager();
            // All handles are listed, including unconstrained ones. Handles whose current
            // constraint is missing, is not to a rebar, or is to some other rebar are skipped.
            IList<RebarConstrainedHandle> neighborBarHandles = neighborRebarCstMgr.GetAllHandles();
            foreach (RebarConstrainedHandle neighborHandle in neighborBarHandles) {
                RebarConstraint constraintOnHandle = neighborRebarCstMgr.GetCurrentConstraintOnHandle(neighborHandle);
                if (constraintOnHandle == null || !constraintOnHandle.IsToOtherRebar() || 
                    constraintOnHandle.GetTargetElement().Id != sourceRebar.Id) 
                {
                    continue;
                }
                // Candidates target newRebar; for each handle, the first acceptable candidate is
                // made preferred and the candidate loop breaks.
                IList<RebarConstraint> candidateConstraintsForHandle = neighborRebarCstMgr.GetConstraintCandidatesForHandle(neighborHandle, newRebar.Id);
                foreach (RebarConstraint candidateConstraint in candidateConstraintsForHandle) {
                    // Inverted orientation: a StartOfBar target on the old bar maps to an EndOfBar
                    // target on the new bar and vice versa. Binding and distance are carried over,
                    // and so is the clear-spacing choice unless the constraint acts on rebar ends.
                    if (invSignNewRebarConstraints) {
                        if ((constraintOnHandle.GetTargetRebarConstraintType() == TargetRebarConstraintType.StartOfBar && candidateConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.EndOfBar) ||
                            (constraintOnHandle.GetTargetRebarConstraintType() == TargetRebarConstraintType.EndOfBar && candidateConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.StartOfBar)
                            ) {
                            candidateConstraint.SetToBindHandleWithTarget(constraintOnHandle.IsBindingHandleWithTarget());
                            if (!constraintOnHandle.ConstrainsRebarEnds()) {
                                candidateConstraint.SetToUseClearBarSpacing(constraintOnHandle.IsUsingClearBarSpacing());
                            }
                            candidateConstraint.SetDistanceToTargetRebar(constraintOnHandle.GetDistanceToTargetRebar());
                            neighborRebarCstMgr.SetPreferredConstraint(candidateConstraint);
                            break;
                        }
                    }
                    // Otherwise the candidate needs the same target type. The negated clause keeps
                    // start and end targets out of this path when inverted, since the block above
                    // handles them.
                    if ((candidateConstraint.GetTargetRebarConstraintType() == constraintOnHandle.GetTargetRebarConstraintType()) &&  
                        !((invSignNewRebarConstraints && (constraintOnHandle.GetTargetRebarConstraintType() == TargetRebarConstraintType.StartOfBar || 
                        constraintOnHandle.GetTargetRebarConstraintType() == TargetRebarConstraintType.EndOfBar))))
                    {
                        // For edge targets, the candidate's edge number is shifted so that the
                        // range test keeps only edges at the joined end. With newBarEnd 0 the
                        // number is used as is. With newBarEnd 1, edge e maps to e - n + 1: on a
                        // 3-segment new bar, edge 2 maps to 0 and passes, while edges 1 and 0 map
                        // to -1 and -2 and are skipped.
                        if (constraintOnHandle.GetTargetRebarConstraintType() == TargetRebarConstraintType.Edge) {
                            // Case of multi-segment bars
                            int indexTargetBar = newBarEnd == 0 ? candidateConstraint.GetTargetRebarEdgeNumber() : candidateConstraint.GetTargetRebarEdgeNumber() - getNumSegments(newRebar) + 1;
                            if (indexTargetBar < 0 || indexTargetBar >= getNumSegments(newRebar)) {
                                continue;
                            }
                        }
                        // Bar-bend and hook-bend targets are made preferred without copying
                        // binding, spacing or distance from the old constraint.
                        if (!candidateConstraint.TargetIsBarBend() && !candidateConstraint.TargetIsHookBend()) {
                            candidateConstraint.SetToBindHandleWithTarget(constraintOnHandle.IsBindingHandleWithTarget());
                            if (!constraintOnHandle.ConstrainsRebarEnds()) {
                                candidateConstraint.SetToUseClearBarSpacing(constraintOnHandle.IsUsingClearBarSpacing());
                            }
                            candidateConstraint.SetDistanceToTargetRebar(constraintOnHandle.GetDistanceToTargetRebar());
                        }
                        neighborRebarCstMgr.SetPreferredConstraint(candidateConstraint);
                        break;
                    }
                }
            }
            // The neighbor now records the new bar at neighborEnd. For a ShiftBars splice type it
            // gets the new bar's orientation flag, otherwise the opposite flag; the old splice's
            // type and position are reused.
            ReinfUtilitiesWrapper.SetSpliceInfo(neighborRebar, newRebar.Id, neighborEnd,
                RebarSpliceTypeUtils.GetShiftOption(sourceRebar.Document, sourceBarConnectedSplice.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars ?
                    barUp : !barUp, sourceBarConnectedSplice.SpliceTypeId, sourceBarConnectedSplice.SplicePosition);
            // The new bar records the neighbor at newBarEnd with barUp, using the same splice type
            // and position.
            ReinfUtilitiesWrapper.SetSpliceInfo(newRebar, neighborRebar.Id, newBarEnd, barUp, sourceBarConnectedSplice.SpliceTypeId,
                sourceBarConnectedSplice.SplicePosition);
            // The old bar's splice at that end is cleared last, after sourceBarConnectedSplice has
            // supplied the type and position used above.
            ReinfUtilitiesWrapper.SetNullSpliceInfo(sourceRebar, sourceBarNeighborEnd);
        }

        /// <summary>
        /// Connect the two split parts of the original bar by using the constraints that the original bar had with its neighbors
        /// (or even with itself in the event of using restraints).
        /// </summary>
        /// <param name="originalToSplitInfo">Info from the original bar before splitting. Provides info about where the bar ends start and where it ends at the end.</param>
        /// <param name="spliceOptions">This is the same structure used to construct the chain. However, it only uses the type of splice.</param>
        /// <param name="splicePlane">Plane used to add constraint in splice bars ends. If it's null, it is not used.</param>
        public static void connectSplittedRebars(BarAndSpliceInfo originalToSplitInfo,
            RebarSpliceOptions spliceOptions, Plane splicePlane)
        {
            /* Obtain first and second bar from pair in the splice. This also is done to know the end of the first bar and end
             * of the second rebar that will compose the splice */
            Rebar firstRebar = null;
            // Sequence: pick which piece comes first in chain order, realign the chain for
            // non-shifting splice types, bind the first piece's handles to the second piece, and
            // record the new splice. Then hand the original's neighbors over to the pieces,
            // propagate orientation along both sides of the chain, and optionally pin the second
            // piece's spliced end to splicePlane. The -1 ends are overwritten by
            // getFirstAndSecondBarFromOriginalInfo.
            int firstBarConnectedEnd = -1;
            Rebar secondRebar = null;
            int secondBarConnectedEnd = -1;
            getFirstAndSecondBarFromOriginalInfo(originalToSplitInfo, out firstRebar, out firstBarConnectedEnd, out secondRebar, out secondBarConnectedEnd);

            /* Creation of splice by applying SetConnectedRebarId from start and end parts. Checking the original connections and moving.
             * After the application of splice method, neighbor constraints are applied from the neighbor used by the original bar. */

            Rebar originalRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barId) as Rebar;
            // Chain of the original bar, which is still in the document and still part of the
            // chain at this point.
            IList<ElementId> spliceChain = generateChainOfSplices(originalRebar);

            // Orientation flag taken from the original's splices. The loop reads end 0 then end 1,
            // so end 1 wins when both exist; true is kept when the original has no splice.
            bool originalOOPMovesUp = true;
            for (int i = 0; i < 2; i++) {
                if (originalRebar.GetRebarSplice(i) != null) {
                    originalOOPMovesUp = originalRebar.GetRebarSplice(i).SpliceDirParallelToDistribPath;
                }
            }

            // The realignment below runs only for NoShiftBars types. For ShiftBars the pieces keep
            // their geometry and only constraints and splice info change.
            if (RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, spliceOptions.SpliceTypeId) == 
                RebarSpliceShiftOption.NoShiftBars)
            {
                // Lone bar: the first piece's bar plane is placed up against the second piece.
                // Then the second piece's out-of-plane extent handle is moved down one diameter
                // and the first piece's extent is bound to it. Finally the flag is reset to true.
                if (spliceChain.Count == 1) {
                    /* Lapping condition of original bar is preserved */
                    arrangeRebar(firstRebar, secondRebar, BarAlternatingCondition.BarPlaneMovesUp);
                    arrangeRebar(secondRebar, firstRebar, BarAlternatingCondition.OOPEMovesDown, true);
                    originalOOPMovesUp = true;
                } else {
                    // Longer chain: pairs from the chain start up to, but not including, the
                    // original bar are re-arranged and their splice info rewritten. The loop
                    // breaks as soon as the current bar is the original.
                    for (int index = 0; index < spliceChain.Count - 1; index++) {
                        if (spliceChain[index] == originalRebar.Id) {
                            break;
                        }

                        Rebar firstBar = originalRebar.Document.GetElement(spliceChain[index]) as Rebar;
                        Rebar secondBar = originalRebar.Document.GetElement(spliceChain[index + 1]) as Rebar;
                        if (firstBar != null && secondBar != null) {
                            RebarSplice rSplIter = null;
                            // Looks for firstBar's splice that names secondBar, end 0 first.
                            for (int i = 0; i < 2; i++) {
                                rSplIter = firstBar.GetRebarSplice(i);
                                if (rSplIter != null && rSplIter.ConnectedRebarId == secondBar.Id) {
                                    break;
                                }
                            }
                            if (rSplIter != null) {
                                // The pair's orientation is the negated parallel flag; pairs whose
                                // splice type is not ShiftBars are also re-placed with
                                // arrangeRebar.
                                bool OOPMovesUp = !ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(rSplIter);
                                if (RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, rSplIter.SpliceTypeId) !=
                                    RebarSpliceShiftOption.ShiftBars)
                                {
                                    arrangeRebar(firstBar, secondBar, OOPMovesUp ? BarAlternatingCondition.OOPEMovesUp :
                                        BarAlternatingCondition.OOPEMovesDown);
                                }
                                ReinfUtilitiesWrapper.SetSpliceInfo(firstBar, secondBar.Id, rSplIter.SourceRebarEnd, OOPMovesUp,
                                    rSplIter.SpliceTypeId, rSplIter.SplicePosition);
                                // The original bar gets no new splice info, since the pieces
                                // replace it.
                                if (secondBar.Id != originalRebar.Id) {
                                    ReinfUtilitiesWrapper.SetSpliceInfo(secondBar, firstBar.Id, rSplIter.ConnectedRebarEnd,
                                        RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, rSplIter.SpliceTypeId) ==
                                        RebarSpliceShiftOption.ShiftBars ? OOPMovesUp : !OOPMovesUp, rSplIter.SpliceTypeId, rSplIter.SplicePosition);
                                }
                            }
                        }
                    }

                    // Type-based check over the whole chain. False means no pair is joined by a
                    // non-ShiftBars splice, and the pieces are alternated as for a lone bar.
                    // Otherwise the orientation is taken from the original's own splice.
                    if (!isSpliceChainShifting(originalRebar, false, spliceChain)) {
                        /* The rest of the chain alternates while the original does not. We do the same with the original to alternate as the rest */
                        originalOOPMovesUp = true;
                        arrangeRebar(firstRebar, secondRebar, BarAlternatingCondition.BarPlaneMovesUp);
                        arrangeRebar(secondRebar, firstRebar, BarAlternatingCondition.OOPEMovesDown, true);
                    } else {
                        /* The rest of the chain does not alternate just as the original bar. We modify the part of the previous chain that has not the original bar */
                        int indexOrigBar = spliceChain.IndexOf(originalRebar.Id);
                        // The original's first non-null splice end, 0 before 1, decides the flag;
                        // the pieces are then arranged once and the loop stops.
                        for (int index = 0; index < 2; index++) {
                            RebarSplice it = originalRebar.GetRebarSplice(index);
                            if (it != null) {
                                /* Change to bar alternation */
                                if (RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, it.SpliceTypeId) !=
                                RebarSpliceShiftOption.ShiftBars)
                                {
                                    // For a non-ShiftBars splice on the original, the flag is the
                                    // negated parallel flag of that splice.
                                    originalOOPMovesUp = !ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(it);
                                } else {
                                    /* Change to OOP alternation */
                                    if (indexOrigBar > 0 && it.ConnectedRebarId == spliceChain[indexOrigBar - 1]) {
                                        // For a ShiftBars splice toward the previous bar in the
                                        // chain, the flag is taken, not negated, from the previous
                                        // bar's own splice back to the original. Toward any other
                                        // bar it is negated as above.
                                        Rebar connectedRebar = originalRebar.Document.GetElement(it.ConnectedRebarId) as Rebar;
                                        originalOOPMovesUp = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(
                                            connectedRebar.GetRebarSplice(it.ConnectedRebarEnd));
                                    } else {
                                        originalOOPMovesUp = !ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(it);
                                    }
                                }
                                // Only the out-of-plane extent side is set here; the bar plane of
                                // the pieces is not touched.
                                arrangeRebar(firstRebar, secondRebar,
                                        originalOOPMovesUp ? BarAlternatingCondition.OOPEMovesUp : BarAlternatingCondition.OOPEMovesDown);
                                break;
                            }
                        }
                    }
                }
            }

            /* Determine handle types for both parts. Depends on the end of bar */
            RebarHandleType firstHalfHandleType = firstBarConnectedEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            // firstHalfHandleType is the first piece's handle at its connected end;
            // secondHalfTargetRebarCstType is the target type on the second piece at its connected
            // end. Example: connected ends 1 and 0 give an EndOfBar handle targeting StartOfBar.
            TargetRebarConstraintType secondHalfTargetRebarCstType = secondBarConnectedEnd == 1 ? 
                TargetRebarConstraintType.EndOfBar : TargetRebarConstraintType.StartOfBar;

            /* 
             * Find in candidates for the first half, if a constrain for the end with the other rebar end exists, and do so
             * if possible.
             */
            RebarConstraintsManager firstHalfCstManager = firstRebar.GetRebarConstraintsManager();
            // Each relevant handle type of the first piece is bound to the second piece, so after
            // regeneration the first piece follows the second.
            IList<RebarConstrainedHandle> firstHalfHandles = firstHalfCstManager.GetAllHandles();                
            foreach (RebarConstrainedHandle firstHalfHandle in firstHalfHandles) {
                // Connected-end handle: each candidate of the matching target type is bound and
                // made preferred in turn, with no break, so the last matching candidate is the one
                // applied last.
                if (firstHalfHandle.GetHandleType() == firstHalfHandleType) {
                    IList<RebarConstraint> candidateConstraintsForHandle = firstHalfCstManager.GetConstraintCandidatesForHandle(
                        firstHalfHandle, secondRebar.Id);
                    RebarBarType secondRebarType =
                        secondRebar.Document.GetElement(secondRebar.GetTypeId()) as RebarBarType;
                    if (secondRebarType == null) {
                        // Without the second piece's bar type the method stops here, before any
                        // splice info is written or the document regenerated.
                        return;
                    }
                    double gap = secondRebarType.GetLapLength(spliceOptions.SpliceTypeId);
                    foreach (RebarConstraint candidateConstraint in candidateConstraintsForHandle) {
                        if (candidateConstraint.GetTargetRebarConstraintType() == secondHalfTargetRebarCstType) {
                            candidateConstraint.SetToBindHandleWithTarget(true);
                            firstHalfCstManager.SetPreferredConstraint(candidateConstraint);
                        }
                    }
                }
                else if (firstHalfHandle.GetHandleType() == RebarHandleType.RebarPlane) {
                    // Bar plane to bar plane at zero distance and bound. Clear bar spacing is on
                    // only for NoShiftBars types.
                    IList<RebarConstraint> candidateConstraintsForHandle = firstHalfCstManager.GetConstraintCandidatesForHandle(
                        firstHalfHandle, secondRebar.Id);
                    foreach (RebarConstraint candidateConstraint in candidateConstraintsForHandle) {
                        if (candidateConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.RebarPlane) {
                            candidateConstraint.SetToUseClearBarSpacing(RebarSpliceTypeUtils.GetShiftOption(
                                originalRebar.Document, spliceOptions.SpliceTypeId) == RebarSpliceShiftOption.NoShiftBars);
                            candidateConstraint.SetDistanceToTargetRebar(0.0);
                            candidateConstraint.SetToBindHandleWithTarget(true);
                            firstHalfCstManager.SetPreferredConstraint(candidateConstraint);
                            break;
                        }
                    }
                }
                else if (firstHalfHandle.GetHandleType() == RebarHandleType.OutOfPlaneExtent) {
                    IList<RebarConstraint> candidateConstraintsForHandle = firstHalfCstManager.GetConstraintCandidatesForHandle(
                        firstHalfHandle, secondRebar.Id);
                    foreach (RebarConstraint candidateConstraint in candidateConstraintsForHandle) {
                        if (candidateConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.OutOfPlaneExtent) {
                            // The out-of-plane extent is handled the same way. With clear spacing,
                            // the side must also match the orientation: the dot product of the
                            // target-to-handle direction with the first piece's distribution
                            // direction, negated when originalOOPMovesUp is false, must not be
                            // negative. Example: a dot of -0.8 with the flag true flips the side;
                            // with the flag false it becomes 0.8 and nothing flips.
                            bool sideOOPExtentConstraint = RebarSpliceTypeUtils.GetShiftOption(
                                originalRebar.Document, spliceOptions.SpliceTypeId) == RebarSpliceShiftOption.NoShiftBars;
                            candidateConstraint.SetToUseClearBarSpacing(sideOOPExtentConstraint);
                            candidateConstraint.SetDistanceToTargetRebar(0.0);
                            candidateConstraint.SetToBindHandleWithTarget(true);
                            if (sideOOPExtentConstraint) {
                                XYZ vectConstraint = candidateConstraint.GetDirectionFromTargetToConstrainedHandle(true);
                                XYZ vectRebarSplitted = firstRebar.GetShapeDrivenAccessor().GetDistributionPath().Direction;
                                double prodScal = vectConstraint.DotProduct(vectRebarSplitted);
                                if (!originalOOPMovesUp) {
                                    prodScal *= -1;
                                }
                                if (MathUtils.isStrictlyLessThan(prodScal, 0)) {
                                    candidateConstraint.FlipSideForClearBarSpacingZeroDistanceConstraint();
                                }
                            }
                            firstHalfCstManager.SetPreferredConstraint(candidateConstraint);
                            break;
                        }
                    }
                }
                else if (firstHalfHandle.GetHandleType() == RebarHandleType.Edge) {
                    // Only the edge at the connected end is bound: edge 0 for end 0, the last edge
                    // for end 1. It targets the second piece's edge at that piece's connected end.
                    // Example: a 3-segment first piece joined at end 1 binds edge 2, and a second
                    // piece joined at end 0 gives target edge 0.
                    int edgeFirstRebar = firstBarConnectedEnd == 0 ? 0 : (getNumSegments(firstRebar) - 1);
                    if (firstHalfHandle.GetEdgeNumber() == edgeFirstRebar) {
                        int candidateConstraintEdgeNum = secondBarConnectedEnd == 1 ? getNumSegments(secondRebar) - 1 : 0;
                        IList<RebarConstraint> candidateConstraintsForHandle = firstHalfCstManager.GetConstraintCandidatesForHandle(
                            firstHalfHandle, secondRebar.Id);
                        foreach (RebarConstraint candidateConstraint in candidateConstraintsForHandle) {
                            if (candidateConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.Edge) {
                                int tgtEdgeNumber = candidateConstraint.GetTargetRebarEdgeNumber();
                                if (tgtEdgeNumber == candidateConstraintEdgeNum) {
                                    candidateConstraint.SetToUseClearBarSpacing(false);
                                    candidateConstraint.SetDistanceToTargetRebar(0.0);
                                    candidateConstraint.SetToBindHandleWithTarget(true);
                                    firstHalfCstManager.SetPreferredConstraint(candidateConstraint);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            /* Second half */
            bool secondOOPMovesUp = RebarSpliceTypeUtils.GetShiftOption(
                originalRebar.Document, spliceOptions.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars ? originalOOPMovesUp : !originalOOPMovesUp;
            // Splice info on both pieces. The first uses originalOOPMovesUp; the second, per
            // secondOOPMovesUp above, uses the same value for ShiftBars types and the opposite
            // otherwise.
            ReinfUtilitiesWrapper.SetSpliceInfo(firstRebar, secondRebar.Id, firstBarConnectedEnd, originalOOPMovesUp, spliceOptions.SpliceTypeId,
                spliceOptions.SplicePosition);
            ReinfUtilitiesWrapper.SetSpliceInfo(secondRebar, firstRebar.Id, secondBarConnectedEnd, secondOOPMovesUp, spliceOptions.SpliceTypeId,
                spliceOptions.SplicePosition);

            /* Fix splice relationship with neighbors. To do so, identify which part was connected to the original's bar neighbor */
            fixSplicingToNeighbor(originalRebar, 0, firstRebar.Id == originalToSplitInfo.m_barAtStart ? firstRebar : secondRebar, originalToSplitInfo.m_barEndAtStart,
                firstRebar.Id == originalToSplitInfo.m_barAtStart ? originalOOPMovesUp : secondOOPMovesUp);
            // The original's end 0 neighbor goes to whichever piece is m_barAtStart, joined at
            // m_barEndAtStart; the end 1 neighbor goes to m_barAtEnd. Each call passes that
            // piece's own orientation flag. A missing splice at either original end makes that
            // call return without changes.
            fixSplicingToNeighbor(originalRebar, 1, secondRebar.Id == originalToSplitInfo.m_barAtEnd ? secondRebar : firstRebar, originalToSplitInfo.m_barEndAtEnd,
                secondRebar.Id == originalToSplitInfo.m_barAtEnd ? secondOOPMovesUp : originalOOPMovesUp);

            /* Fix the splices of the original chain at the second part in this new chain */
            spliceChain = generateChainOfSplices(secondRebar);
            // The chain is rebuilt from the second piece, since the calls above replaced the
            // original in it.
            int indexInToChainSecondRebar = spliceChain.IndexOf(secondRebar.Id);

            /* 
             * Bar before secondRebar to the first in the chain. Verify if chain is shifting. Use the original rebar OOP orientation
             * to all the chain until one with shifted bars is found.
             */
            bool bShiftFound = false;
            // Backward sweep: starts two places before the second piece, skipping the pair that
            // ends at it, and walks to the chain start. Each pair joined by ShiftBars gets
            // originalOOPMovesUp on both sides and on the earlier bar's other splice; the first
            // non-ShiftBars splice stops the sweep. Example: with the second piece at index 4,
            // pairs (2,3), (1,2) and (0,1) are visited.
            for (int index = indexInToChainSecondRebar - 2; index >= 0 && !bShiftFound; index--) {
                ElementId barIdInChainToSolve = spliceChain[index + 1];
                Rebar sourceBarToBeSolve = secondRebar.Document.GetElement(spliceChain[index]) as Rebar;
                Rebar constrainedBarToBeSolve = secondRebar.Document.GetElement(barIdInChainToSolve) as Rebar;
                for (int indexEnd = 0; indexEnd < 2; indexEnd++) {
                    RebarSplice splice = sourceBarToBeSolve.GetRebarSplice(indexEnd);
                    if (splice != null && splice.ConnectedRebarId == barIdInChainToSolve) {
                        // The break leaves only the end loop; the outer loop's condition on
                        // bShiftFound then ends the sweep.
                        if (RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, splice.SpliceTypeId) !=
                            RebarSpliceShiftOption.ShiftBars)
                        {
                            bShiftFound = true;
                            break;
                        }

                        ReinfUtilitiesWrapper.SetSpliceInfo(sourceBarToBeSolve, barIdInChainToSolve, indexEnd, originalOOPMovesUp, splice.SpliceTypeId,
                            splice.SplicePosition);
                        ReinfUtilitiesWrapper.SetSpliceInfo(constrainedBarToBeSolve, sourceBarToBeSolve.Id, splice.ConnectedRebarEnd, originalOOPMovesUp, splice.SpliceTypeId,
                            splice.SplicePosition);

                        // Change the orientation of other splice connected in the rest of the chain
                        RebarSplice otherSplice = sourceBarToBeSolve.GetRebarSplice(1 - indexEnd);
                        // The bar's splice at its opposite end gets the same flag, so the
                        // orientation carries on to the next pair.
                        if (otherSplice != null) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(sourceBarToBeSolve, otherSplice.ConnectedRebarId, 1 - indexEnd, originalOOPMovesUp,
                                otherSplice.SpliceTypeId, otherSplice.SplicePosition);
                        }
                    }
                }
            }

            /* Bar after secondRebar to the last in the chain */
            bShiftFound = false;
            // Forward sweep from the bar after the second piece to the chain end, using
            // secondOOPMovesUp. Here the later bar of each pair is the one whose splices are read.
            for (int index = indexInToChainSecondRebar + 1; index < spliceChain.Count && !bShiftFound; index++) {
                ElementId otherBarIdInChainToSolve = spliceChain[index - 1];
                Rebar sourceBarToBeSolve = secondRebar.Document.GetElement(spliceChain[index]) as Rebar;
                Rebar constrainedBarToBeSolved = secondRebar.Document.GetElement(otherBarIdInChainToSolve) as Rebar;
                for (int indexEnd = 0; indexEnd < 2; indexEnd++) {
                    RebarSplice iteratorRebarSplice = sourceBarToBeSolve.GetRebarSplice(indexEnd);
                    if (iteratorRebarSplice != null && iteratorRebarSplice.ConnectedRebarId == otherBarIdInChainToSolve) {
                        if (RebarSpliceTypeUtils.GetShiftOption(originalRebar.Document, iteratorRebarSplice.SpliceTypeId) !=
                            RebarSpliceShiftOption.ShiftBars)
                        {
                            bShiftFound = true;
                            break;
                        }

                        ReinfUtilitiesWrapper.SetSpliceInfo(sourceBarToBeSolve, otherBarIdInChainToSolve, indexEnd, secondOOPMovesUp, iteratorRebarSplice.SpliceTypeId,
                            iteratorRebarSplice.SplicePosition);
                        ReinfUtilitiesWrapper.SetSpliceInfo(constrainedBarToBeSolved, sourceBarToBeSolve.Id, iteratorRebarSplice.ConnectedRebarEnd, secondOOPMovesUp, iteratorRebarSplice.SpliceTypeId,
                            iteratorRebarSplice.SplicePosition);

                        // Change the orientation of other splice connected in the rest of the chain
                        RebarSplice otherSplice = sourceBarToBeSolve.GetRebarSplice(1 - indexEnd);
                        if (otherSplice != null) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(sourceBarToBeSolve, otherSplice.ConnectedRebarId, 1 - indexEnd, secondOOPMovesUp,
                                otherSplice.SpliceTypeId, otherSplice.SplicePosition);
                        }
                    }
                }
            }

            /* If spliceplane != null, constraint between splices of the second rebar */
            if (splicePlane != null) {
                // Optional plane for the second piece's spliced end. The first or last leg,
                // whichever holds the connected end, gives the bar direction there.
                IList<Curve> secondBarCrvs = secondRebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                Line firstOrLastCrvSecondBar =
                    ((secondBarConnectedEnd == 0) ? (secondBarCrvs.First() as Line) : (secondBarCrvs.Last() as Line));

                // If the plane is not perpendicular to that leg and the second piece does not
                // already vary, both pieces are switched to varying bars.
                if (!secondRebar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars &&
                    !MathComparisonUtils.IsAlmostEqual(1.0, Math.Abs(splicePlane.Normal.DotProduct(firstOrLastCrvSecondBar.Direction))))
                {
                    /*
                     * Additional constraints are performed, so bars lose their orientation.
                     */
                    firstRebar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars = true;
                    secondRebar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars = true;
                }

                RebarConstraintsManager secondRebarCstManager = secondRebar.GetRebarConstraintsManager();

                RebarHandleType secondBarHandleType = secondBarConnectedEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
                // First handle of the connected-end type; without one, no plane constraint is
                // added.
                RebarConstrainedHandle secondBarEndHandle = secondRebarCstManager.GetAllHandles().Where(
                    (h) => h.GetHandleType() == secondBarHandleType).FirstOrDefault();
                if (secondBarEndHandle != null) {

                    // Outward direction at the connected end: along the leg for end 1, against it
                    // for end 0.
                    XYZ vectToAddSplicePosition = secondBarConnectedEnd == 0 ? -firstOrLastCrvSecondBar.Direction : firstOrLastCrvSecondBar.Direction;

                    RebarBarType secondRebarType =
                        secondRebar.Document.GetElement(secondRebar.GetTypeId()) as RebarBarType;
                    if (secondRebarType == null) {
                        // Stops here, without the final regeneration, if the bar type cannot be
                        // read.
                        return;
                    }
                    double gap = secondRebarType.GetLapLength(spliceOptions.SpliceTypeId);
                    // The plane origin moves outward by half the lap for MiddleOfGap and by the
                    // full lap for EndOfGap; BeginOfGap keeps it. Example: a lap of 2 with
                    // MiddleOfGap and outward +X moves the origin 1 along X. Only the local
                    // splicePlane variable is replaced.
                    if (spliceOptions.SplicePosition == RebarSplicePosition.MiddleOfGap) {
                        splicePlane = Plane.CreateByNormalAndOrigin(splicePlane.Normal, splicePlane.Origin + vectToAddSplicePosition * 0.5 * gap);
                    } else if (spliceOptions.SplicePosition == RebarSplicePosition.EndOfGap) {
                        splicePlane = Plane.CreateByNormalAndOrigin(splicePlane.Normal, splicePlane.Origin + vectToAddSplicePosition * gap);
                    }

                    RebarConstraint newConstraint = RebarConstraint.CreateConstraintToSurface(secondBarEndHandle, splicePlane);
                    secondRebarCstManager.SetPreferredConstraint(newConstraint);
                }
            }

            // A single regeneration applies all preferred constraints and splice info set above.
            originalToSplitInfo.m_doc.Regenerate();
        }

        /// <summary>
        /// Recomputes the constraints of the first bar of the splice chain the given bar belongs to.
        /// </summary>
        /// <param name="rebarInChain">Any bar of the splice chain.</param>
        internal static void snapMainBarAsSpliceChain(Rebar rebarInChain)
        {
            // Uses the API order directly, so chain[0] here is the last element of the list from
            // generateChainOfSplices. Chains of fewer than two bars are left alone.
            IList<ElementId> chain = RebarSpliceUtils.GetSpliceChain(rebarInChain);
            if (chain.Count < 2) {
                return;
            }
            Rebar firstBarInChain = rebarInChain.Document.GetElement(chain[0]) as Rebar;
            RebarConstraintsManager firstBarCstManager = firstBarInChain.GetRebarConstraintsManager();
            firstBarCstManager.RecomputeConstraints(true);
            firstBarInChain.Document.Regenerate();
        }

        /// <summary>
        /// Checks whether any pair of bars in the splice chain is not shifted, either by geometry or by the splice type options.
        /// </summary>
        /// <param name="barInChain">Bar of the chain.</param>
        /// <param name="determineGeometrically">True to check the positions of the bars instead of the splice types.</param>
        /// <param name="chain">Chain of splices. If null, it's computed from barInChain.</param>
        private static bool isSpliceChainShifting(Rebar barInChain, bool determineGeometrically, IList<ElementId> chain)
        {
            // A supplied chain is used as given, so callers can pass the chain they already hold.
            IList<ElementId> spliceChain = chain == null ? generateChainOfSplices(barInChain) : chain;
            // Each adjacent pair is tested, and pairs with a missing bar are skipped. An empty or
            // one-bar chain returns false.
            for (int index = 0; index < spliceChain.Count - 1; index++) {
                Rebar currentBar = barInChain.Document.GetElement(spliceChain[index]) as Rebar;
                if (currentBar == null) {
                    continue;
                }
                ElementId nextBarId = spliceChain[index + 1];
                // Geometric mode: true as soon as the next bar's first point (position 0) lies off
                // the current bar's plane through the current bar's first point.
                if (determineGeometrically) {
                    Rebar nextBar = barInChain.Document.GetElement(nextBarId) as Rebar;
                    if (nextBar != null) {
                        XYZ currentBarStart = currentBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0);
                        XYZ nextBarStart = nextBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0);
                        Plane currentBarPlane = Plane.CreateByNormalAndOrigin(currentBar.GetShapeDrivenAccessor().Normal, currentBarStart);
                        double distToPlane;
                        UV uvInPlane;
                        currentBarPlane.Project(nextBarStart, out uvInPlane, out distToPlane);
                        if (!MathComparisonUtils.IsAlmostZero(distToPlane)) {
                            return true;
                        }
                    }
                } else {
                    // Type mode: true as soon as the current bar has a splice naming the next bar
                    // whose type is not ShiftBars. Splices recorded only on the next bar are not
                    // checked.
                    for (int end = 0; end < 2; end++) {
                        RebarSplice splice = currentBar.GetRebarSplice(end);
                        if (splice != null && RebarSpliceTypeUtils.GetShiftOption(barInChain.Document, splice.SpliceTypeId) != RebarSpliceShiftOption.ShiftBars &&
                            splice.ConnectedRebarId == nextBarId) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Places barToModify next to otherBar, at the side given by condition, by constraining the bar plane and/or the out of plane extent.
        /// </summary>
        /// <param name="barToModify">Bar to be moved.</param>
        /// <param name="otherBar">Bar used as reference.</param>
        /// <param name="condition">Side where barToModify must be placed.</param>
        /// <param name="modifyOtherBarOOPEConstraint">True to constrain the out of plane extent of otherBar to barToModify instead.</param>
        public static void arrangeRebar(Rebar barToModify, Rebar otherBar, BarAlternatingCondition condition, bool modifyOtherBarOOPEConstraint = false)
        {
            // The condition is decoded into four flags; the BothPlanes values set both the extent
            // flag and the plane flag. A value that sets none leads to the early return below,
            // with nothing changed.
            bool oopeMovesUp = condition == BarAlternatingCondition.OOPEMovesUp || condition == BarAlternatingCondition.BothPlanesMoveUp;
            bool oopeMovesDown = condition == BarAlternatingCondition.OOPEMovesDown || condition == BarAlternatingCondition.BothPlanesMoveDown;
            bool bpMovesUp = condition == BarAlternatingCondition.BarPlaneMovesUp || condition == BarAlternatingCondition.BothPlanesMoveUp;
            bool bpMovesDown = condition == BarAlternatingCondition.BarPlaneMovesDown || condition == BarAlternatingCondition.BothPlanesMoveDown;

            // Binds one handle of barToModify (extent or plane) to otherBar with clear spacing at
            // zero distance and regenerates, then flips the side if barToModify ended up on the
            // wrong side. It stops quietly when the handle or a matching candidate is missing.
            Action<bool> placeNextToOtherBar = (bool outOfPlaneExtents) => {
                RebarConstraintsManager cstManager = barToModify.GetRebarConstraintsManager();
                RebarHandleType rebarHandleType = outOfPlaneExtents ? RebarHandleType.OutOfPlaneExtent : RebarHandleType.RebarPlane;
                RebarConstrainedHandle handle = cstManager.GetAllHandles().Where((h) => h.GetHandleType() == rebarHandleType).FirstOrDefault();
                if (handle == null) {
                    return;
                }
                TargetRebarConstraintType targetRebarConstraintType = outOfPlaneExtents ? TargetRebarConstraintType.OutOfPlaneExtent : TargetRebarConstraintType.RebarPlane;
                // First candidate to otherBar with the matching target type.
                RebarConstraint constraint = cstManager.GetConstraintCandidatesForHandle(handle, otherBar.Id).Where(
                    (c) => c.IsToOtherRebar() && c.GetTargetRebarConstraintType() == targetRebarConstraintType).FirstOrDefault();
                if (constraint == null) {
                    return;
                }
                constraint.SetToUseClearBarSpacing(true);
                constraint.SetDistanceToTargetRebar(0.0);
                constraint.SetToBindHandleWithTarget(true);
                cstManager.SetPreferredConstraint(constraint);
                // Regenerated so that the centerlines read below reflect the new constraint.
                barToModify.Document.Regenerate();

                Line barDistribPath = barToModify.GetShapeDrivenAccessor().GetDistributionPath();
                Line otherBarDistribPath = otherBar.GetShapeDrivenAccessor().GetDistributionPath();
                XYZ upDirection = null;
                XYZ otherUpDirection = null;
                // For Single layout, 'up' is the bar normal, flipped so that its Z component is
                // positive, or its Y component when Z is zero, or its X component when Y is also
                // zero. Example: (0,0,-1) becomes (0,0,1), and (1,0,0) stays as it is. Sets use
                // each bar's distribution direction.
                if (barToModify.LayoutRule == RebarLayoutRule.Single) {
                    XYZ barNormal = barToModify.GetShapeDrivenAccessor().Normal;
                    double orientation = barNormal.DotProduct(XYZ.BasisZ);
                    if (MathComparisonUtils.IsAlmostZero(orientation)) {
                        orientation = barNormal.DotProduct(XYZ.BasisY);
                        if (MathComparisonUtils.IsAlmostZero(orientation)) {
                            orientation = barNormal.DotProduct(XYZ.BasisX);
                        }
                    }
                    if (MathComparisonUtils.IsLessThan(orientation, 0.0)) {
                        barNormal *= -1;
                    }
                    upDirection = otherUpDirection = barNormal;
                } else {
                    upDirection = barDistribPath.Direction;
                    otherUpDirection = otherBarDistribPath.Direction;
                }
                // The reference points are each bar's first centerline point; for extents they are
                // moved by ArrayLength along that bar's up or distribution direction to the far
                // end of the set.
                XYZ otherBarOrigin = otherBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0);
                if (outOfPlaneExtents) {
                    otherBarOrigin += otherBar.GetShapeDrivenAccessor().ArrayLength * otherUpDirection;
                }
                XYZ barOrigin = barToModify.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0);
                if (outOfPlaneExtents) {
                    barOrigin += barToModify.GetShapeDrivenAccessor().ArrayLength * barDistribPath.Direction;
                }
                Plane barPlane = Plane.CreateByNormalAndOrigin(barToModify.GetShapeDrivenAccessor().Normal, barOrigin);
                UV uvInPlane;
                double distToPlane;
                // The other bar's point is projected onto barToModify's plane. A zero distance
                // means no side can be read, and nothing is flipped.
                barPlane.Project(otherBarOrigin, out uvInPlane, out distToPlane);
                if (MathComparisonUtils.IsAlmostZero(distToPlane)) {
                    return;
                }
                XYZ projectedPoint = barPlane.Origin + barPlane.XVec * uvInPlane.U + barPlane.YVec * uvInPlane.V;
                // Direction from the other bar toward barToModify's plane; its dot product with
                // 'up' tells which side barToModify is on.
                XYZ directionToBar = (projectedPoint - otherBarOrigin).Normalize();
                bool mustMoveUp = outOfPlaneExtents ? oopeMovesUp : bpMovesUp;
                bool mustMoveDown = outOfPlaneExtents ? oopeMovesDown : bpMovesDown;
                // Wrong side means it must move up but sits on the down side, or the reverse. The
                // zero-distance clear-spacing constraint is then flipped, re-applied and
                // regenerated.
                if ((mustMoveUp && MathComparisonUtils.IsLessThan(directionToBar.DotProduct(upDirection), 0.0)) ||
                    (mustMoveDown && MathComparisonUtils.IsGreaterThan(directionToBar.DotProduct(upDirection), 0.0)))
                {
                    constraint.FlipSideForClearBarSpacingZeroDistanceConstraint();
                    cstManager.SetPreferredConstraint(constraint);
                    barToModify.Document.Regenerate();
                }
            };

            if (oopeMovesUp || oopeMovesDown) {
                // Extent placed through the other bar. This returns from the whole method,
                // skipping the bar-plane step too, when either bar has a Single or
                // NumberWithSpacing layout.
                if (modifyOtherBarOOPEConstraint) {
                    if (barToModify.LayoutRule == RebarLayoutRule.Single || barToModify.LayoutRule == RebarLayoutRule.NumberWithSpacing ||
                        otherBar.LayoutRule == RebarLayoutRule.Single || otherBar.LayoutRule == RebarLayoutRule.NumberWithSpacing) {
                        return;
                    }
                    RebarConstrainedHandle barOOPEHandle = barToModify.GetRebarConstraintsManager().GetAllHandles().Where(
                        (h) => h.GetHandleType() == RebarHandleType.OutOfPlaneExtent).FirstOrDefault();
                    RebarConstrainedHandle otherBarOOPEHandle = otherBar.GetRebarConstraintsManager().GetAllHandles().Where(
                        (h) => h.GetHandleType() == RebarHandleType.OutOfPlaneExtent).FirstOrDefault();
                    // The other bar's extent constraint is removed and the document regenerated
                    // first. barToModify's extent handle is then moved one bar diameter along its
                    // distribution direction, up for OOPEMovesUp and down otherwise. Example: a
                    // diameter of 0.05 with OOPEMovesDown moves the handle by -0.05.
                    otherBar.GetRebarConstraintsManager().RemovePreferredConstraintFromHandle(otherBarOOPEHandle);
                    barToModify.Document.Regenerate();
                    double moveDistance = oopeMovesUp ? barToModify.GetBendData().BarModelDiameter : -barToModify.GetBendData().BarModelDiameter;
                    barOOPEHandle.Move(moveDistance * barToModify.GetShapeDrivenAccessor().GetDistributionPath().Direction.Normalize());
                    // The other bar's extent is then bound back to barToModify with clear spacing
                    // at zero distance. Without a candidate it stays unconstrained.
                    RebarConstraint otherBarConstraint = otherBar.GetRebarConstraintsManager().GetConstraintCandidatesForHandle(otherBarOOPEHandle, barToModify.Id).Where(
                        (c) => c.IsToOtherRebar() && c.GetTargetRebarConstraintType() == TargetRebarConstraintType.OutOfPlaneExtent).FirstOrDefault();
                    if (otherBarConstraint != null) {
                        otherBarConstraint.SetToUseClearBarSpacing(true);
                        otherBarConstraint.SetDistanceToTargetRebar(0.0);
                        otherBarConstraint.SetToBindHandleWithTarget(true);
                        otherBar.GetRebarConstraintsManager().SetPreferredConstraint(otherBarConstraint);
                        otherBar.Document.Regenerate();
                    }
                } else {
                    placeNextToOtherBar(true);
                }
            }
            // The bar-plane step runs after the extent step, and only when a plane flag is set.
            if (!bpMovesUp && !bpMovesDown) {
                return;
            }
            placeNextToOtherBar(false);
        }

        /// <summary>
        /// Transfers the constraints of the original bar to the two split parts.
        /// </summary>
        /// <param name="originalToSplitInfo">Info from the original bar before splitting.</param>
        public static void transferConstraintsFromOriginalToSplit(BarAndSpliceInfo originalToSplitInfo)
        {
            // The second piece takes the original's constraints at the original end it now holds,
            // plus its bar-plane and extent constraints; the first piece takes the original's
            // constraint at the other end. Element targets are matched with
            // FindMatchingTargetConstraint, and surface constraints are carried only to the first
            // piece.
            Rebar originalRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barId) as Rebar;
            Rebar firstRebar;
            Rebar secondRebar;
            int firstBarConnectedEnd;
            int secondBarConnectedEnd;
            getFirstAndSecondBarFromOriginalInfo(originalToSplitInfo, out firstRebar, out firstBarConnectedEnd, out secondRebar, out secondBarConnectedEnd);

            // The original end held by the second piece: 0 if it is the piece at the original
            // start, else 1.
            int originalEndOfSecondBar = secondRebar.Id == originalToSplitInfo.m_barAtStart ? 0 : 1;
            // The second piece's free end is the end that is not spliced; edge numbers follow it,
            // edge 0 for end 0 and the last edge for end 1. Example: a second piece that is
            // m_barAtEnd with connected end 0 has free end 1, so the original's edge m-1 maps to
            // the piece's edge n-1.
            int secondBarFreeEnd = 1 - secondBarConnectedEnd;
            int numEdgeSecondBar = secondBarFreeEnd == 0 ? 0 : getNumSegments(secondRebar) - 1;
            int numEdgeOriginalBar = originalEndOfSecondBar == 0 ? 0 : getNumSegments(originalRebar) - 1;

            RebarConstraintsManager secondRebarCstManager = secondRebar.GetRebarConstraintsManager();
            RebarConstraintsManager originalRebarCstManager = originalRebar.GetRebarConstraintsManager();
            // Only handles that have a preferred constraint on the original are transferred.
            IList<RebarConstrainedHandle> originalHandles = originalRebarCstManager.GetAllConstrainedHandles();
            IList<RebarConstrainedHandle> secondBarHandles = secondRebarCstManager.GetAllHandles();

            foreach (RebarConstrainedHandle originalHandle in originalHandles) {
                RebarConstraint preferredConstraint = originalRebarCstManager.GetPreferredConstraintOnHandle(originalHandle);
                if (preferredConstraint == null) {
                    continue;
                }
                RebarHandleType originalHandleType = originalHandle.GetHandleType();
                RebarConstrainedHandle secondBarHandle = null;
                // Edge handles: only the original's edge at that end is copied, to the piece's
                // edge at its free end.
                if (originalHandleType == RebarHandleType.Edge) {
                    if (originalHandle.GetEdgeNumber() != numEdgeOriginalBar) {
                        continue;
                    }
                    secondBarHandle = secondBarHandles.Where(
                        (h) => h.GetHandleType() == originalHandleType && h.GetEdgeNumber() == numEdgeSecondBar).FirstOrDefault();
                }
                // Start and end handles: only the one at the original end held by the second piece
                // passes, and it maps to the piece's free-end handle.
                if (originalHandleType == RebarHandleType.StartOfBar && originalEndOfSecondBar != 0) {
                    continue;
                }
                if (originalHandleType == RebarHandleType.EndOfBar && originalEndOfSecondBar != 1) {
                    continue;
                }
                if (originalHandleType == RebarHandleType.StartOfBar || originalHandleType == RebarHandleType.EndOfBar) {
                    secondBarHandle = secondBarHandles.Where(
                        (h) => h.GetHandleType() == (secondBarFreeEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar)).FirstOrDefault();
                }
                // Bar plane and out-of-plane extent map to the same handle type on the piece.
                if (originalHandleType == RebarHandleType.RebarPlane || originalHandleType == RebarHandleType.OutOfPlaneExtent) {
                    secondBarHandle = secondBarHandles.Where((h) => h.GetHandleType() == originalHandleType).FirstOrDefault();
                }
                if (secondBarHandle == null) {
                    continue;
                }
                RebarConstraint currentConstraint = originalRebarCstManager.GetCurrentConstraintOnHandle(originalHandle);
                // Surface constraints and constraints without a target element are not copied in
                // this loop. A candidate is made preferred only when FindMatchingTargetConstraint
                // returns one.
                if (currentConstraint != null && !currentConstraint.IsToSurface() && currentConstraint.GetTargetElement() != null) {
                    IList<RebarConstraint> candidates = secondRebarCstManager.GetConstraintCandidatesForHandle(secondBarHandle, currentConstraint.GetTargetElement().Id);
                    RebarConstraint matchingConstraint = ReinfUtilitiesWrapper.FindMatchingTargetConstraint(currentConstraint, candidates);
                    if (matchingConstraint != null) {
                        secondRebarCstManager.SetPreferredConstraint(matchingConstraint);
                    }
                }
            }

            // The first piece's free end receives the original's constraint at the opposite
            // original end.
            int firstBarFreeEnd = 1 - firstBarConnectedEnd;
            int originalEndOfFirstBar = 1 - originalEndOfSecondBar;
            RebarHandleType originalBarHandleType = originalEndOfFirstBar == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            RebarHandleType firstBarHandleType = firstBarFreeEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            RebarConstraintsManager firstRebarCstManager = firstRebar.GetRebarConstraintsManager();
            RebarConstrainedHandle firstBarHandle = firstRebarCstManager.GetAllHandles().Where(
                (h) => h.GetHandleType() == firstBarHandleType).FirstOrDefault();
            RebarConstrainedHandle originalBarHandle = originalRebarCstManager.GetAllConstrainedHandles().Where(
                (h) => h.GetHandleType() == originalBarHandleType).FirstOrDefault();
            // A surface constraint is rebuilt on the same surface; an element constraint is
            // matched among the candidates for the same target.
            RebarConstraint originalEndConstraint = originalRebarCstManager.GetCurrentConstraintOnHandle(originalBarHandle);
            if (originalEndConstraint != null) {
                if (originalEndConstraint.IsToSurface()) {
                    RebarConstraint surfaceConstraint = RebarConstraint.CreateConstraintToSurface(firstBarHandle, originalEndConstraint.GetSurfaceForConstraintToSurface());
                    firstRebarCstManager.SetPreferredConstraint(surfaceConstraint);
                } else {
                    IList<RebarConstraint> candidates = firstRebarCstManager.GetConstraintCandidatesForHandle(firstBarHandle, originalEndConstraint.GetTargetElement().Id);
                    RebarConstraint matchingConstraint = ReinfUtilitiesWrapper.FindMatchingTargetConstraint(originalEndConstraint, candidates);
                    if (matchingConstraint != null) {
                        firstRebarCstManager.SetPreferredConstraint(matchingConstraint);
                    }
                }
            }
            // A single regeneration applies all the preferred constraints set above.
            originalRebar.Document.Regenerate();
        }

        /// <summary>
        /// Obtains the first and second bar of the new splice from the original bar info, following the direction of the splice chain.
        /// </summary>
        private static void getFirstAndSecondBarFromOriginalInfo(BarAndSpliceInfo originalToSplitInfo, out Rebar firstRebar, out int firstBarConnectedEnd,
            out Rebar secondRebar, out int secondBarConnectedEnd)
        {
            Rebar originalRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barId) as Rebar;
            IList<ElementId> spliceChain = generateChainOfSplices(originalRebar);
            // Lone bar: the start piece comes first. The connected ends are 1 minus the free ends
            // recorded in the info; for example, m_barEndAtStart 0 gives firstBarConnectedEnd 1.
            if (spliceChain.Count == 1) {
                firstRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtStart) as Rebar;
                firstBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtStart;
                secondRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtEnd) as Rebar;
                secondBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtEnd;
                return;
            }

            // In a longer chain, 'first' means earlier in generateChainOfSplices order, which may
            // be the piece at the original's end.
            bool reversedInChain = false;
            int indexOriginalBar = spliceChain.IndexOf(originalRebar.Id);
            // With a predecessor, a connection ending in End (StartEnd or EndEnd) means the chain
            // reaches the original at its end 1, so the chain runs against the original and the
            // pieces are swapped.
            if (indexOriginalBar > 0) {
                SplitEndConnection connection = getSplitEndConnection(originalToSplitInfo.m_doc.GetElement(spliceChain[indexOriginalBar - 1]) as Rebar, originalRebar);
                if (connection == SplitEndConnection.StartEnd || connection == SplitEndConnection.EndEnd) {
                    reversedInChain = true;
                }
            } else {
                // If the original is first in the chain, a connection starting with Start
                // (StartStart or StartEnd) means the chain leaves the original through its start,
                // which again counts as reversed.
                SplitEndConnection connection = getSplitEndConnection(originalRebar, originalRebar.Document.GetElement(spliceChain[indexOriginalBar + 1]) as Rebar);
                if (connection == SplitEndConnection.StartEnd || connection == SplitEndConnection.StartStart) {
                    reversedInChain = true;
                }
            }

            if (reversedInChain) {
                firstRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtEnd) as Rebar;
                firstBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtEnd;
                secondRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtStart) as Rebar;
                secondBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtStart;
                return;
            }
            firstRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtStart) as Rebar;
            firstBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtStart;
            secondRebar = originalToSplitInfo.m_doc.GetElement(originalToSplitInfo.m_barAtEnd) as Rebar;
            secondBarConnectedEnd = 1 - originalToSplitInfo.m_barEndAtEnd;
        }

        /// <summary>
        /// Returns the number of segments of the shape of the rebar.
        /// </summary>
        public static int getNumSegments(Rebar rebar)
        {
            // Returns 0 if the shape or its definition cannot be read, 1 for shape definitions
            // that are not by segments, and NumberOfSegments otherwise.
            RebarShape shape = rebar.Document.GetElement(rebar.GetShapeId()) as RebarShape;
            if (shape == null) {
                return 0;
            }
            RebarShapeDefinition shapeDefinition = shape.GetRebarShapeDefinition();
            if (shapeDefinition == null) {
                return 0;
            }
            int numSegments = 1;
            if (shapeDefinition is RebarShapeDefinitionBySegments) {
                numSegments = (shapeDefinition as RebarShapeDefinitionBySegments).NumberOfSegments;
            }
            return numSegments;
        }

        /// <summary>
        /// Returns the splice chain of the rebar, in reverse order of the one given by the API.
        /// </summary>
        internal static IList<ElementId> generateChainOfSplices(Rebar rebar)
        {
            // Every caller here indexes this reversed list. Mixing it with
            // RebarSpliceUtils.GetSpliceChain order, which snapMainBarAsSpliceChain uses, swaps
            // first and last.
            IList<ElementId> chain = RebarSpliceUtils.GetSpliceChain(rebar);
            return chain.Reverse().ToList();
        }

        /// <summary>
        /// Merges two spliced bars in a single bar that replaces both in the splice chain.
        /// </summary>
        /// <param name="doc">Document of the bars.</param>
        /// <param name="startRebar">First bar to unify.</param>
        /// <param name="endRebar">Second bar to unify.</param>
        /// <returns>Id of the new bar, or InvalidElementId if the bars could not be unified.</returns>
        internal static ElementId UnifyRebars(Document doc, ElementId startRebar, ElementId endRebar)
        {
            // Steps: order the two bars by chain position, unify their bar type, and build one
            // shape from both centerlines on a copy of the first bar. Then carry over
            // terminations, cranks, moved bars and constraints, reconnect the chain, and adjust
            // lap lengths. Finally transfer annotations and delete both old bars, all inside one
            // sub-transaction.
            Rebar startBar = doc.GetElement(startRebar) as Rebar;
            Rebar endBar = doc.GetElement(endRebar) as Rebar;
            if (startBar == null || endBar == null) {
                return ElementId.InvalidElementId;
            }
            IList<ElementId> spliceChain = generateChainOfSplices(startBar);
            // If endRebar comes directly before startRebar in chain order, the roles are swapped
            // so that startBar is the earlier bar.
            if (spliceChain.Contains(endRebar) && spliceChain.IndexOf(endRebar) == spliceChain.IndexOf(startRebar) - 1) {
                startBar = doc.GetElement(endRebar) as Rebar;
                endBar = doc.GetElement(startRebar) as Rebar;
            }

            ElementId newRebarId;
            // All changes happen inside this sub-transaction; the failures below roll it back and
            // return InvalidElementId.
            using (SubTransaction subTransaction = new SubTransaction(doc)) {
                subTransaction.Start();
                RebarBarType startBarType = doc.GetElement(startBar.GetTypeId()) as RebarBarType;
                RebarBarType endBarType = doc.GetElement(endBar.GetTypeId()) as RebarBarType;
                if (startBarType == null || endBarType == null) {
                    subTransaction.RollBack();
                    return ElementId.InvalidElementId;
                }
                ElementId unifiedTypeId = startBarType.Id;
                // The thinner bar type wins and the other bar is changed to it. Example: diameters
                // 0.066 at the start and 0.052 at the end change the start bar to the end bar's
                // type; equal diameters change the end bar to the start bar's type.
                if (MathComparisonUtils.IsLessThan(endBarType.BarModelDiameter, startBarType.BarModelDiameter)) {
                    unifiedTypeId = endBarType.Id;
                    startBar.ChangeTypeId(unifiedTypeId);
                } else {
                    endBar.ChangeTypeId(unifiedTypeId);
                }
                // Regenerated so that later geometry reads use the unified diameter.
                doc.Regenerate();

                bool onlyAlternatingSplice = false;
                bool spliceParallelToDistribPath = false;
                // If the splice between the two bars is the only non-ShiftBars splice in the
                // chain, its parallel flag is saved for the handle move further down.
                if (isOnlySpliceShiftingInChain(startBar, endBar)) {
                    onlyAlternatingSplice = true;
                    for (int end = 0; end < 2; end++) {
                        RebarSplice splice = startBar.GetRebarSplice(end);
                        if (splice != null && splice.ConnectedRebarId == endBar.Id) {
                            spliceParallelToDistribPath = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(splice);
                            break;
                        }
                    }
                }

                int startBarEnd;
                int endBarEnd;
                // Free ends of both bars; the merged bar runs from startBar's free end to endBar's
                // free end.
                getBarEndsForUnify(startBar, endBar, out startBarEnd, out endBarEnd);
                // Splice type and position for the lap check come from startBar's spliced end, the
                // end opposite its free end.
                RebarSpliceOptions spliceOptions = new RebarSpliceOptions(doc, startBar.GetRebarSplice(1 - startBarEnd).SpliceTypeId,
                    startBar.GetRebarSplice(1 - startBarEnd).SplicePosition);
                RebarShape startShape = doc.GetElement(startBar.GetShapeId()) as RebarShape;
                RebarShape endShape = doc.GetElement(endBar.GetShapeId()) as RebarShape;
                if (startShape == null || endShape == null) {
                    return ElementId.InvalidElementId;
                }

                // The unified centerline is computed before the copy, while both bars are still
                // unchanged.
                IList<Curve> unifiedCurves = unifyCurves(startBar, endBar, startBarEnd, endBarEnd);
                Rebar newRebar = null;
                // The new bar is a copy of startBar at the same place; the first Rebar among the
                // copied ids is used.
                IList<ElementId> copiedIds = ElementTransformUtils.CopyElement(doc, startBar.Id, XYZ.Zero).ToList();
                foreach (ElementId copiedId in copiedIds) {
                    newRebar = doc.GetElement(copiedId) as Rebar;
                    if (newRebar != null) {
                        break;
                    }
                }
                if (newRebar == null) {
                    subTransaction.RollBack();
                    return ElementId.InvalidElementId;
                }
                // Moved bars and crank overrides on the copy are cleared first; both are set again
                // further down from the old bars.
                resetMovedBars(newRebar);
                newRebar.EnableCrankLengthOverride(false);

                // The new bar's start takes startBar's free-end hook, end treatment, crank and
                // rotation, and its end takes endBar's. Termination orientation is read from each
                // shape's termination data at that end.
                BarTerminationsData terminations = new BarTerminationsData(doc);
                terminations.HookTypeIdAtStart = startBar.GetHookTypeId(startBarEnd);
                terminations.HookTypeIdAtEnd = endBar.GetHookTypeId(endBarEnd);
                terminations.EndTreatmentTypeIdAtStart = startBar.GetEndTreatmentTypeId(startBarEnd);
                terminations.EndTreatmentTypeIdAtEnd = endBar.GetEndTreatmentTypeId(endBarEnd);
                terminations.CrankTypeIdAtStart = startBar.GetCrankTypeId(startBarEnd);
                terminations.CrankTypeIdAtEnd = endBar.GetCrankTypeId(endBarEnd);
                terminations.TerminationOrientationAtStart = startBarEnd == 0 ? startShape.GetTerminationsData().TerminationOrientationAtStart :
                    startShape.GetTerminationsData().TerminationOrientationAtEnd;
                terminations.TerminationOrientationAtEnd = endBarEnd == 0 ? endShape.GetTerminationsData().TerminationOrientationAtStart :
                    endShape.GetTerminationsData().TerminationOrientationAtEnd;
                terminations.TerminationRotationAngleAtStart = startBar.GetTerminationRotationAngle(startBarEnd);
                terminations.TerminationRotationAngleAtEnd = endBar.GetTerminationRotationAngle(endBarEnd);
                // The shape is rebuilt from the unified curves in startBar's plane, with
                // startBar's style and stirrup attachment.
                newRebar.GetShapeDrivenAccessor().SetRebarShapeFromCurves(startShape.RebarStyle, startShape.StirrupTieAttachment, unifiedCurves,
                    startBar.GetShapeDrivenAccessor().Normal, terminations, null);
                // Varying bars is on if either old bar used it.
                newRebar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars =
                    startBar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars || endBar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars;

                RebarConstraintsManager newRebarCstManager = newRebar.GetRebarConstraintsManager();
                IList<RebarConstrainedHandle> newRebarHandles = newRebarCstManager.GetAllHandles();
                // Every handle gets a preferred constraint to a surface and the document
                // regenerates before computeBarAndSpliceInfo reads the new bar; these constraints
                // are removed right after.
                newRebar.GetRebarConstraintsManager().SetPreferredConstraintsToSurfaceForHandles(newRebarHandles);
                doc.Regenerate();
                newRebarId = newRebar.Id;

                // The new bar plays the reference role, so the info tells which old bar sits at
                // each end of it and which of that bar's ends is there.
                BarAndSpliceInfo? unifyInfo = computeBarAndSpliceInfo(newRebar, spliceOptions.SpliceTypeId, startBar, endBar);
                if (!unifyInfo.HasValue || !unifyInfo.Value.ValidateValues()) {
                    subTransaction.RollBack();
                    return ElementId.InvalidElementId;
                }
                BarAndSpliceInfo info = unifyInfo.Value;
                // The temporary surface constraints are cleared before the real constraints are
                // transferred.
                foreach (RebarConstrainedHandle handle in newRebarHandles) {
                    newRebarCstManager.RemovePreferredConstraintFromHandle(handle);
                }

                // Only two bars are involved, so any id that is not startBar's is endBar's.
                Rebar barAtStart = info.m_barAtStart == startBar.Id ? startBar : endBar;
                Rebar barAtEnd = info.m_barAtEnd == startBar.Id ? startBar : endBar;
                // Termination orientation, rotation angle and stagger offset at new end 0 come
                // from the bar at start at its free end, and those at end 1 from the bar at end.
                newRebar.SetTerminationOrientation(0, barAtStart.GetTerminationOrientation(info.m_barEndAtStart));
                newRebar.SetTerminationRotationAngle(0, barAtStart.GetTerminationRotationAngle(info.m_barEndAtStart));
                newRebar.SetTerminationOrientation(1, barAtEnd.GetTerminationOrientation(info.m_barEndAtEnd));
                newRebar.SetTerminationRotationAngle(1, barAtEnd.GetTerminationRotationAngle(info.m_barEndAtEnd));
                newRebar.SetStaggerOffset(barAtStart.GetStaggerOffset(info.m_barEndAtStart), 0);
                newRebar.SetStaggerOffset(barAtEnd.GetStaggerOffset(info.m_barEndAtEnd), 1);
                doc.Regenerate();

                // Crank overrides are copied per end only when that source bar had overrides
                // enabled and has a crank at that end.
                if (barAtStart.IsCrankLengthOverrideEnabled()) {
                    newRebar.EnableCrankLengthOverride(true);
                    if (barAtStart.GetCrankTypeId(info.m_barEndAtStart) != ElementId.InvalidElementId) {
                        newRebar.SetCrankRatioOverride(0, barAtStart.GetCrankRatio(info.m_barEndAtStart));
                        newRebar.SetCrankOffsetLengthOverride(0, barAtStart.GetCrankOffsetLength(info.m_barEndAtStart));
                        newRebar.SetCrankLengthOverride(0, barAtStart.GetCrankLength(info.m_barEndAtStart));
                    }
                }
                if (barAtEnd.IsCrankLengthOverrideEnabled()) {
                    newRebar.EnableCrankLengthOverride(true);
                    if (barAtEnd.GetCrankTypeId(info.m_barEndAtEnd) != ElementId.InvalidElementId) {
                        newRebar.SetCrankRatioOverride(1, barAtEnd.GetCrankRatio(info.m_barEndAtEnd));
                        newRebar.SetCrankOffsetLengthOverride(1, barAtEnd.GetCrankOffsetLength(info.m_barEndAtEnd));
                        newRebar.SetCrankLengthOverride(1, barAtEnd.GetCrankLength(info.m_barEndAtEnd));
                    }
                }
                doc.Regenerate();

                // Moved bars are copied from startBar only, position by position.
                transferMovedBars(startBar, newRebar);
                // Constraints are transferred, the chain is reconnected, and hook and crank
                // rotations are matched to the old bars. After a regeneration, lap lengths along
                // the whole chain are adjusted.
                transferConstraintsToUnifiedRebar(info);
                connectUnifiedBarToChain(info);
                correctRotationAngle(doc, info.m_barAtStart, info.m_barEndAtStart, newRebarId, 0);
                correctRotationAngle(doc, info.m_barAtEnd, info.m_barEndAtEnd, newRebarId, 1);
                doc.Regenerate();
                correctBarEndOffset(newRebar);

                if (onlyAlternatingSplice) {
                    for (int end = 0; end < 2; end++) {
                        RebarSplice splice = newRebar.GetRebarSplice(end);
                        if (splice != null) {
                            spliceParallelToDistribPath = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(splice);
                        }
                    }
                    // The parallel flag of the new bar's splice is read, with end 1 overriding end
                    // 0. A parallel flag moves the bar plane one diameter down; otherwise the
                    // out-of-plane extent moves one diameter up. Example: a diameter of 0.05 with
                    // a parallel flag moves the plane handle by -0.05 along the direction.
                    bool shouldMoveBPDown = spliceParallelToDistribPath;
                    RebarConstrainedHandle handleToMove = newRebar.GetRebarConstraintsManager().GetAllHandles().Where(
                        (h) => h.GetHandleType() == (shouldMoveBPDown ? RebarHandleType.RebarPlane : RebarHandleType.OutOfPlaneExtent)).FirstOrDefault();
                    if (handleToMove != null) {
                        // The direction is the bar normal for Single layout and the distribution
                        // direction otherwise.
                        XYZ directionToMove = newRebar.LayoutRule == RebarLayoutRule.Single ? newRebar.GetShapeDrivenAccessor().Normal :
                            newRebar.GetShapeDrivenAccessor().GetDistributionPath().Direction.Normalize();
                        if (shouldMoveBPDown) {
                            directionToMove *= -1;
                        }
                        RebarBarType newRebarType = doc.GetElement(newRebar.GetTypeId()) as RebarBarType;
                        handleToMove.Move(directionToMove * newRebarType.BarModelDiameter);
                        doc.Regenerate();
                    }
                }

                IList<ElementId> sourceRebarIds = new List<ElementId>();
                sourceRebarIds.Add(startRebar);
                sourceRebarIds.Add(endRebar);
                IList<ElementId> targetRebarIds = new List<ElementId>();
                targetRebarIds.Add(newRebarId);
                // Annotations of both old bars go to the new bar before the old bars are deleted.
                RebarSpliceUtils.TransferAnnotationsBetweenRebars(doc, sourceRebarIds, targetRebarIds, false, true);
                // The old bars are deleted last, so they stay readable through every step above.
                doc.Delete(startRebar);
                doc.Delete(endRebar);
                subTransaction.Commit();
            }
            return newRebarId;
        }

        /// <summary>
        /// Checks whether the splice between both bars is the only non shifting splice in the chain.
        /// </summary>
        private static bool isOnlySpliceShiftingInChain(Rebar startBar, Rebar endBar)
        {
            // First, the splice from startBar to endBar must exist and have a non-ShiftBars type;
            // otherwise the result is false.
            bool spliceBetweenBarsFound = false;
            for (int end = 0; end < 2; end++) {
                RebarSplice splice = startBar.GetRebarSplice(end);
                if (splice != null && splice.ConnectedRebarId == endBar.Id &&
                    RebarSpliceTypeUtils.GetShiftOption(startBar.Document, splice.SpliceTypeId) != RebarSpliceShiftOption.ShiftBars) {
                    spliceBetweenBarsFound = true;
                    break;
                }
            }
            if (!spliceBetweenBarsFound) {
                return false;
            }

            // Then non-ShiftBars splices from each bar to its successor are counted along the
            // chain. More than one stops early with false, and true needs exactly one. Example: in
            // chain A-B-C with only the A-B splice non-ShiftBars, the count is 1 and the result
            // true.
            int numSplicesFound = 0;
            IList<ElementId> spliceChain = generateChainOfSplices(startBar);
            for (int index = 0; index < spliceChain.Count - 1; index++) {
                Rebar barInChain = startBar.Document.GetElement(spliceChain[index]) as Rebar;
                if (barInChain == null) {
                    continue;
                }
                for (int end = 0; end < 2; end++) {
                    RebarSplice splice = barInChain.GetRebarSplice(end);
                    if (splice != null && splice.ConnectedRebarId == spliceChain[index + 1] &&
                        RebarSpliceTypeUtils.GetShiftOption(startBar.Document, splice.SpliceTypeId) != RebarSpliceShiftOption.ShiftBars) {
                        numSplicesFound++;
                    }
                }
                if (numSplicesFound > 1) {
                    return false;
                }
            }
            return numSplicesFound == 1;
        }

        /// <summary>
        /// Connects the unified bar to the neighbors of the two bars that it replaces.
        /// </summary>
        private static void connectUnifiedBarToChain(BarAndSpliceInfo unifiedBarsToNewBarInfo)
        {
            Rebar barAtStart = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barAtStart) as Rebar;
            Rebar barAtEnd = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barAtEnd) as Rebar;
            Rebar unifiedBar = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barId) as Rebar;
            // The chain is read while the old bars still exist, so it contains both; two or fewer
            // bars means there is no neighbor to connect.
            IList<ElementId> spliceChain = generateChainOfSplices(barAtStart);
            if (spliceChain.Count <= 2) {
                return;
            }
            Document doc = unifiedBarsToNewBarInfo.m_doc;
            int indexBarAtStart = spliceChain.IndexOf(barAtStart.Id);
            int indexBarAtEnd = spliceChain.IndexOf(barAtEnd.Id);
            // firstIndex is the earlier of the two merged bars; nextBarId is the bar after the
            // pair, or InvalidElementId when the pair ends the chain.
            int firstIndex = Math.Min(indexBarAtStart, indexBarAtEnd);
            ElementId nextBarId = firstIndex + 2 < spliceChain.Count ? spliceChain[firstIndex + 2] : ElementId.InvalidElementId;
            bool spliceParallelToDistribPath = false;
            Rebar firstUnifiedBar = doc.GetElement(spliceChain[firstIndex]) as Rebar;
            Rebar secondUnifiedBar = doc.GetElement(spliceChain[firstIndex + 1]) as Rebar;

            // Checks whether the splice between the merged pair is ShiftBars.
            bool shiftedSplice = false;
            for (int end = 0; end < 2; end++) {
                RebarSplice splice = firstUnifiedBar.GetRebarSplice(end);
                if (splice != null && splice.ConnectedRebarId == secondUnifiedBar.Id &&
                    RebarSpliceTypeUtils.GetShiftOption(firstUnifiedBar.Document, splice.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars) {
                    shiftedSplice = true;
                    break;
                }
            }

            // For a non-shifting pair with a successor, the pairs before the merged bars are
            // re-arranged and their splice info rewritten, as in connectSplittedRebars; then the
            // new bar is placed against the successor.
            if (!shiftedSplice && nextBarId != ElementId.InvalidElementId) {
                for (int index = 0; index < firstIndex; index++) {
                    Rebar firstBar = doc.GetElement(spliceChain[index]) as Rebar;
                    Rebar secondBar = doc.GetElement(spliceChain[index + 1]) as Rebar;
                    if (firstBar == null || secondBar == null) {
                        continue;
                    }
                    RebarSplice connectingSplice = null;
                    RebarSplice spliceAtStart = firstBar.GetRebarSplice(0);
                    RebarSplice spliceAtEnd = firstBar.GetRebarSplice(1);
                    if (spliceAtStart != null && spliceAtStart.ConnectedRebarId == secondBar.Id) {
                        connectingSplice = spliceAtStart;
                    } else if (spliceAtEnd != null && spliceAtEnd.ConnectedRebarId == secondBar.Id) {
                        connectingSplice = spliceAtEnd;
                    }
                    if (connectingSplice != null) {
                        bool oopMovesUp = !ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(connectingSplice);
                        if (RebarSpliceTypeUtils.GetShiftOption(doc, connectingSplice.SpliceTypeId) != RebarSpliceShiftOption.ShiftBars) {
                            arrangeRebar(firstBar, secondBar, oopMovesUp ? BarAlternatingCondition.OOPEMovesUp : BarAlternatingCondition.OOPEMovesDown);
                        }
                        ReinfUtilitiesWrapper.SetSpliceInfo(firstBar, secondBar.Id, connectingSplice.SourceRebarEnd, oopMovesUp,
                            connectingSplice.SpliceTypeId, connectingSplice.SplicePosition);
                        // The earlier merged bar gets no new info, since it is about to be
                        // deleted.
                        if (index + 1 != firstIndex) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(secondBar, firstBar.Id, connectingSplice.ConnectedRebarEnd,
                                RebarSpliceTypeUtils.GetShiftOption(doc, connectingSplice.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars ?
                                    oopMovesUp : !oopMovesUp, connectingSplice.SpliceTypeId, connectingSplice.SplicePosition);
                        }
                    }
                }

                // If the successor's splice is ShiftBars, only the parallel flag is kept.
                // Otherwise the new bar's extent is placed up when the flag is parallel and down
                // when it is not.
                Rebar nextBar = doc.GetElement(nextBarId) as Rebar;
                for (int end = 0; end < 2; end++) {
                    RebarSplice splice = secondUnifiedBar.GetRebarSplice(end);
                    if (splice != null && splice.ConnectedRebarId == nextBarId) {
                        spliceParallelToDistribPath = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(splice);
                        if (RebarSpliceTypeUtils.GetShiftOption(secondUnifiedBar.Document, splice.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars) {
                            break;
                        }
                        arrangeRebar(unifiedBar, nextBar, spliceParallelToDistribPath ? BarAlternatingCondition.OOPEMovesUp : BarAlternatingCondition.OOPEMovesDown);
                        break;
                    }
                }
            } else {
                // Otherwise the flag comes from the earlier merged bar's start splice, or from its
                // end splice when there is none at the start.
                spliceParallelToDistribPath = firstUnifiedBar.GetRebarSplice(0) != null ?
                    ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(firstUnifiedBar.GetRebarSplice(0)) :
                    ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(firstUnifiedBar.GetRebarSplice(1));
            }

            // Each old bar's outer neighbor moves to the new bar: barAtStart's free end to new end
            // 0 and barAtEnd's free end to new end 1, both with the same flag.
            fixSplicingToNeighbor(barAtStart, unifiedBarsToNewBarInfo.m_barEndAtStart, unifiedBar, 0, spliceParallelToDistribPath);
            fixSplicingToNeighbor(barAtEnd, unifiedBarsToNewBarInfo.m_barEndAtEnd, unifiedBar, 1, spliceParallelToDistribPath);
            firstUnifiedBar.Document.Regenerate();
        }

        /// <summary>
        /// Transfers the constraints of the two bars being unified to the unified bar.
        /// </summary>
        private static void transferConstraintsToUnifiedRebar(BarAndSpliceInfo unifiedBarsToNewBarInfo)
        {
            Rebar barAtStart = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barAtStart) as Rebar;
            Rebar barAtEnd = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barAtEnd) as Rebar;
            Rebar unifiedBar = unifiedBarsToNewBarInfo.m_doc.GetElement(unifiedBarsToNewBarInfo.m_barId) as Rebar;
            // The chain is read while the old bars still exist.
            IList<ElementId> spliceChain = generateChainOfSplices(barAtStart);
            if (spliceChain.Count < 2) {
                return;
            }
            int indexBarAtStart = spliceChain.IndexOf(barAtStart.Id);
            int indexBarAtEnd = spliceChain.IndexOf(barAtEnd.Id);
            int firstIndex = Math.Min(indexBarAtStart, indexBarAtEnd);

            // secondBar is the later merged bar in chain order. Its free end, and whether it sits
            // at the new bar's start, decide the handle mapping. Example: if it is the bar at end
            // with free end 1 on a 3-segment shape, its edge 2 maps to the new bar's last edge.
            Rebar secondBar = unifiedBarsToNewBarInfo.m_doc.GetElement(spliceChain[firstIndex + 1]) as Rebar;
            int secondBarEnd = secondBar.Id == unifiedBarsToNewBarInfo.m_barAtStart ? unifiedBarsToNewBarInfo.m_barEndAtStart : unifiedBarsToNewBarInfo.m_barEndAtEnd;
            bool secondBarIsAtStart = secondBar.Id == unifiedBarsToNewBarInfo.m_barAtStart;
            int secondBarEdgeNum = secondBarEnd == 0 ? 0 : getNumSegments(secondBar) - 1;
            int newBarEdgeNum = secondBarIsAtStart ? 0 : getNumSegments(unifiedBar) - 1;

            RebarConstraintsManager secondBarCstManager = secondBar.GetRebarConstraintsManager();
            RebarConstraintsManager newBarCstManager = unifiedBar.GetRebarConstraintsManager();
            // Only constrained handles of secondBar that have a preferred constraint are
            // considered.
            IList<RebarConstrainedHandle> secondBarHandles = secondBarCstManager.GetAllConstrainedHandles();
            IList<RebarConstrainedHandle> newBarHandles = newBarCstManager.GetAllHandles();

            foreach (RebarConstrainedHandle secondBarHandle in secondBarHandles) {
                if (secondBarCstManager.GetPreferredConstraintOnHandle(secondBarHandle) == null) {
                    continue;
                }
                // Edge handles other than the one at secondBar's free end are skipped.
                if (secondBarHandle.IsEdgeHandle() && secondBarHandle.GetEdgeNumber() != secondBarEdgeNum) {
                    continue;
                }
                RebarHandleType secondBarHandleType = secondBarHandle.GetHandleType();
                // Accepted handle types: plane, extent, edge, and the start or end handle at the
                // free end.
                if (secondBarHandleType != RebarHandleType.RebarPlane && secondBarHandleType != RebarHandleType.Edge &&
                    secondBarHandleType != RebarHandleType.OutOfPlaneExtent &&
                    secondBarHandleType != (secondBarEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar)) {
                    continue;
                }
                RebarConstraint currentConstraint = secondBarCstManager.GetCurrentConstraintOnHandle(secondBarHandle);
                // Only constraints to other rebars are carried over from this bar.
                if (currentConstraint == null || !currentConstraint.IsToOtherRebar()) {
                    continue;
                }
                RebarConstrainedHandle newBarHandle = null;
                if (!secondBarHandle.IsEdgeHandle()) {
                    RebarHandleType newHandleType = secondBarHandleType;
                    // A start or end handle maps to the new bar's start if secondBar is at the
                    // start, and to its end otherwise.
                    if (secondBarHandleType == RebarHandleType.StartOfBar || secondBarHandleType == RebarHandleType.EndOfBar) {
                        newHandleType = secondBarIsAtStart ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
                    }
                    newBarHandle = newBarHandles.Where((handle) => handle.GetHandleType() == newHandleType).FirstOrDefault();
                } else {
                    newBarHandle = newBarHandles.Where(
                        (handle) => handle.GetHandleType() == RebarHandleType.Edge && handle.GetEdgeNumber() == newBarEdgeNum).FirstOrDefault();
                }
                if (newBarHandle != null) {
                    // The matching candidate is made preferred when FindMatchingTargetConstraint
                    // finds one.
                    IList<RebarConstraint> candidates = newBarCstManager.GetConstraintCandidatesForHandle(newBarHandle, currentConstraint.GetTargetElement().Id);
                    RebarConstraint matchingConstraint = ReinfUtilitiesWrapper.FindMatchingTargetConstraint(currentConstraint, candidates);
                    if (matchingConstraint != null) {
                        newBarCstManager.SetPreferredConstraint(matchingConstraint);
                    }
                }
            }

            // The earlier bar contributes only its free-end constraint, mapped to new end 0 when
            // it is the bar at start and to end 1 otherwise.
            Rebar firstBar = unifiedBarsToNewBarInfo.m_doc.GetElement(spliceChain[firstIndex]) as Rebar;
            int firstBarEnd = unifiedBarsToNewBarInfo.m_barAtStart == firstBar.Id ? unifiedBarsToNewBarInfo.m_barEndAtStart : unifiedBarsToNewBarInfo.m_barEndAtEnd;
            int newBarEnd = unifiedBarsToNewBarInfo.m_barAtStart == firstBar.Id ? 0 : 1;
            RebarHandleType newBarHandleType = newBarEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            RebarHandleType firstBarHandleType = firstBarEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            RebarConstraintsManager firstBarCstManager = firstBar.GetRebarConstraintsManager();
            RebarConstrainedHandle firstBarEndHandle = firstBarCstManager.GetAllHandles().Where(
                (h) => h.GetHandleType() == firstBarHandleType).FirstOrDefault();
            RebarConstrainedHandle newBarEndHandle = newBarHandles.Where(
                (h) => h.GetHandleType() == newBarHandleType).FirstOrDefault();
            RebarConstraint firstBarEndConstraint = firstBarCstManager.GetCurrentConstraintOnHandle(firstBarEndHandle);
            // A surface constraint is rebuilt on the same surface; an element constraint is
            // matched among the candidates for the same target.
            if (firstBarEndConstraint != null) {
                if (firstBarEndConstraint.IsToSurface()) {
                    Surface surface = firstBarEndConstraint.GetSurfaceForConstraintToSurface();
                    RebarConstraint surfaceConstraint = RebarConstraint.CreateConstraintToSurface(newBarEndHandle, surface);
                    newBarCstManager.SetPreferredConstraint(surfaceConstraint);
                } else {
                    IList<RebarConstraint> candidates = newBarCstManager.GetConstraintCandidatesForHandle(newBarEndHandle, firstBarEndConstraint.GetTargetElement().Id);
                    RebarConstraint matchingConstraint = ReinfUtilitiesWrapper.FindMatchingTargetConstraint(firstBarEndConstraint, candidates);
                    if (matchingConstraint != null) {
                        newBarCstManager.SetPreferredConstraint(matchingConstraint);
                    }
                }
            }
            secondBar.Document.Regenerate();
        }

        /// <summary>
        /// Returns the free ends of both bars, that is, the ends that are not used by the splice between them.
        /// </summary>
        private static void getBarEndsForUnify(Rebar firstBar, Rebar secondBar, out int firstBarEnd, out int secondBarEnd)
        {
            SplitEndConnection connection = getSplitEndConnection(firstBar, secondBar);
            // Without a mutual splice, the closest pair of outer end points is taken as the
            // spliced ends. The value -1 marks that no minimum exists yet, so the first pair
            // examined always sets it.
            if (connection == SplitEndConnection.InvalidConnection) {
                firstBarEnd = 0;
                secondBarEnd = 1;
                IList<Curve> firstBarCurves = firstBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                IList<Curve> secondBarCurves = secondBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                double minDistance = -1.0;
                for (int firstEnd = 0; firstEnd < 2; firstEnd++) {
                    XYZ firstBarPoint = firstEnd == 0 ? firstBarCurves[0].GetEndPoint(0) : firstBarCurves[firstBarCurves.Count - 1].GetEndPoint(1);
                    for (int secondEnd = 0; secondEnd < 2; secondEnd++) {
                        XYZ secondBarPoint = secondEnd == 0 ? secondBarCurves[0].GetEndPoint(0) : secondBarCurves[secondBarCurves.Count - 1].GetEndPoint(1);
                        double distance = firstBarPoint.DistanceTo(secondBarPoint);
                        if (MathComparisonUtils.IsAlmostEqual(minDistance, -1.0) || MathComparisonUtils.IsLessThan(distance, minDistance)) {
                            minDistance = distance;
                            firstBarEnd = firstEnd;
                            secondBarEnd = secondEnd;
                        }
                    }
                }
                // The outputs are free ends, so the spliced ends found are inverted. Example: the
                // first bar's end 1 closest to the second bar's end 0 gives outputs 0 and 1.
                firstBarEnd = 1 - firstBarEnd;
                secondBarEnd = 1 - secondBarEnd;
                return;
            }
            // With a recorded splice, each free end is the opposite of the spliced end; StartStart
            // gives 1 and 1.
            if (connection == SplitEndConnection.StartStart) {
                firstBarEnd = 1;
                secondBarEnd = 1;
                return;
            }
            // StartEnd gives 1 and 0.
            if (connection == SplitEndConnection.StartEnd) {
                firstBarEnd = 1;
                secondBarEnd = 0;
                return;
            }
            if (connection == SplitEndConnection.EndStart) {
                firstBarEnd = 0;
                secondBarEnd = 1;
                return;
            }
            // The remaining case, EndEnd, gives 0 and 0.
            firstBarEnd = 0;
            secondBarEnd = 0;
        }

        /// <summary>
        /// Builds the curves of a single bar going from the free end of startBar to the free end of endBar.
        /// </summary>
        private static IList<Curve> unifyCurves(Rebar startBar, Rebar endBar, int startBarEnd, int endBarEnd)
        {
            // Each bar's centerline is wrapped in a CurveLoop so that it can be flipped as a
            // whole.
            CurveLoop startBarLoop = CurveLoop.Create(startBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0));
            CurveLoop endBarLoop = CurveLoop.Create(endBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0));
            // Flipped so that startBar runs from its free end to its spliced end, and endBar from
            // its spliced end to its free end.
            if (startBarEnd == 1) {
                startBarLoop.Flip();
            }
            if (endBarEnd == 0) {
                endBarLoop.Flip();
            }
            IList<Curve> startBarCurves = startBarLoop.ToList();
            IList<Curve> endBarCurves = endBarLoop.ToList();

            // As in computeBarAndSpliceInfo, non-parallel bar planes produce an empty list.
            Plane startBarPlane = Plane.CreateByNormalAndOrigin(startBar.GetShapeDrivenAccessor().Normal, startBarCurves[0].GetEndPoint(0));
            Plane endBarPlane = Plane.CreateByNormalAndOrigin(endBar.GetShapeDrivenAccessor().Normal, endBarCurves[0].GetEndPoint(0));
            double prodScal = startBarPlane.Normal.DotProduct(endBarPlane.Normal);
            if (!MathComparisonUtils.IsAlmostEqual(Math.Abs(prodScal), 1.0)) {
                return new List<Curve>();
            }

            /* Move the end bar to the plane of the start bar */
            UV uvInStartPlane;
            double distToStartPlane;
            // endBar's curves are translated onto startBar's plane by their off-plane distance, in
            // the same way as in computeBarAndSpliceInfo.
            startBarPlane.Project(endBarPlane.Origin, out uvInStartPlane, out distToStartPlane);
            XYZ projectedOrigin = startBarPlane.Origin + uvInStartPlane.U * startBarPlane.XVec + uvInStartPlane.V * startBarPlane.YVec;
            XYZ vectTranslation = distToStartPlane * (projectedOrigin - endBarPlane.Origin).Normalize();
            Transform transform = Transform.CreateTranslation(vectTranslation);
            for (int index = 0; index < endBarCurves.Count; index++) {
                endBarCurves[index] = endBarCurves[index].CreateTransformed(transform);
            }

            // The two overlapping spliced legs become one line, from the start of startBar's last
            // leg to the end of endBar's first leg. Example: legs AB, BC and DE, EF give AB, BE,
            // EF.
            Line joiningLine = Line.CreateBound(startBarCurves.Last().GetEndPoint(0), endBarCurves.First().GetEndPoint(1));
            startBarCurves.RemoveAt(startBarCurves.Count - 1);
            endBarCurves.RemoveAt(0);
            IList<Curve> unifiedCurves = startBarCurves;
            unifiedCurves.Add(joiningLine);
            foreach (Curve curve in endBarCurves) {
                unifiedCurves.Add(curve);
            }
            return unifiedCurves;
        }

        /// <summary>
        /// Copies the moved bar positions of source into target.
        /// </summary>
        internal static void transferMovedBars(Rebar source, Rebar target)
        {
            // Positions are copied by index up to the smaller of the two counts; extra target
            // positions keep their current transform.
            for (int pos = 0; pos < target.NumberOfBarPositions; pos++) {
                if (pos < source.NumberOfBarPositions) {
                    target.MoveBarInSet(pos, source.GetMovedBarTransform(pos));
                }
            }
        }

        /// <summary>
        /// Corrects the termination rotation angle of the new rebar end so that its hook or crank keeps the orientation of the original rebar end.
        /// </summary>
        internal static void correctRotationAngle(Document doc, ElementId originalRebarId, int originalRebarEnd, ElementId newRebarId, int newRebarEnd)
        {
            if (doc == null) {
                return;
            }
            Rebar originalRebar = doc.GetElement(originalRebarId) as Rebar;
            // Nothing is done unless both the original end and the new end carry a hook or a
            // crank.
            if (originalRebar == null || (originalRebar.GetHookTypeId(originalRebarEnd) == ElementId.InvalidElementId &&
                originalRebar.GetCrankTypeId(originalRebarEnd) == ElementId.InvalidElementId)) {
                return;
            }
            Rebar newRebar = doc.GetElement(newRebarId) as Rebar;
            if (newRebar == null || (newRebar.GetHookTypeId(newRebarEnd) == ElementId.InvalidElementId &&
                newRebar.GetCrankTypeId(newRebarEnd) == ElementId.InvalidElementId)) {
                return;
            }
            // Curves here include hooks (suppressHooks is false). Fewer than three curves on
            // either bar stops the method.
            IList<Curve> originalCurves = originalRebar.GetCenterlineCurves(false, false, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            IList<Curve> newCurves = newRebar.GetCenterlineCurves(false, false, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            if (originalCurves.Count < 3 || newCurves.Count < 3) {
                return;
            }
            // The bend normal is read from the second curve at the relevant end. When the new
            // bar's end differs from the original's, the direction of travel is reversed, so its
            // normal is negated.
            XYZ originalBendNormal = originalRebarEnd == 0 ? (originalCurves[1] as Arc).Normal : (originalCurves[originalCurves.Count - 2] as Arc).Normal;
            XYZ newBendNormal = newRebarEnd == 0 ? (newCurves[1] as Arc).Normal : (newCurves[newCurves.Count - 2] as Arc).Normal;
            if (originalRebarEnd != newRebarEnd) {
                newBendNormal *= -1;
            }
            // The rotation axis is the unit tangent of the third curve from that end, taken at its
            // start for end 0 and at its end for end 1.
            Transform derivatives = originalRebarEnd == 0 ? originalCurves[2].ComputeDerivatives(0.0, true) :
                originalCurves[originalCurves.Count - 3].ComputeDerivatives(1.0, true);
            XYZ tangent = derivatives.BasisX.Normalize();
            // Angle from the original bend normal to the new one about that axis. Near zero leaves
            // the rotation unchanged; otherwise the new end's rotation becomes the original end's
            // rotation plus this angle.
            double angle = originalBendNormal.AngleOnPlaneTo(newBendNormal, tangent);
            if (MathComparisonUtils.IsAlmostZero(angle)) {
                return;
            }
            newRebar.SetTerminationRotationAngle(newRebarEnd, angle + originalRebar.GetTerminationRotationAngle(originalRebarEnd));
        }

        /// <summary>
        /// Corrects the offset of the bar ends in the splice chain so that every lap has the lap length of its splice.
        /// </summary>
        /// <param name="barFromSpliceChain">Any bar of the splice chain.</param>
        internal static void correctBarEndOffset(Rebar barFromSpliceChain)
        {
            if (barFromSpliceChain == null) {
                return;
            }
            Document doc = barFromSpliceChain.Document;
            // Each adjacent pair is visited in chain order, and the earlier bar's spliced end is
            // adjusted to match its lap length.
            IList<ElementId> spliceChain = generateChainOfSplices(barFromSpliceChain);
            for (int index = 0; index < spliceChain.Count - 1; index++) {
                Rebar currentRebar = doc.GetElement(spliceChain[index]) as Rebar;
                Rebar nextRebar = doc.GetElement(spliceChain[index + 1]) as Rebar;
                if (currentRebar == null || nextRebar == null) {
                    continue;
                }
                int currentRebarEnd = -1;
                int nextRebarEnd = -1;
                // Finds the current bar's splice to the next bar and the next bar's splice back.
                for (int end = 0; end < 2; end++) {
                    RebarSplice splice = currentRebar.GetRebarSplice(end);
                    if (splice != null && splice.ConnectedRebarId == nextRebar.Id) {
                        currentRebarEnd = end;
                        for (int nextEnd = 0; nextEnd < 2; nextEnd++) {
                            RebarSplice nextSplice = nextRebar.GetRebarSplice(nextEnd);
                            if (nextSplice != null && nextSplice.ConnectedRebarId == currentRebar.Id) {
                                nextRebarEnd = nextEnd;
                                break;
                            }
                        }
                        break;
                    }
                }

                // Required lap length at the current bar's spliced end.
                double lapLength = currentRebar.GetLapLength(currentRebarEnd);
                IList<Curve> currentCurves = currentRebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                IList<Curve> nextCurves = nextRebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                // The current lap is measured by projecting the next bar's spliced end point onto
                // the unbound line of the current bar's end leg, then taking the distance from the
                // current end point. The end point is read before MakeUnbound because an unbound
                // curve has no end points.
                Curve currentEndCurve = currentRebarEnd == 0 ? currentCurves[0] : currentCurves[currentCurves.Count - 1];
                XYZ currentEndPoint = currentEndCurve.GetEndPoint(currentRebarEnd);
                currentEndCurve.MakeUnbound();
                XYZ nextEndPoint = nextCurves[nextRebarEnd == 0 ? 0 : nextCurves.Count - 1].GetEndPoint(nextRebarEnd);
                IntersectionResult projection = currentEndCurve.Project(nextEndPoint);
                if (projection == null) {
                    continue;
                }
                XYZ projectedPoint = projection.XYZPoint;
                double currentLap = currentEndPoint.DistanceTo(projectedPoint);
                // Pairs whose lap is already right are skipped.
                if (MathComparisonUtils.IsAlmostEqual(lapLength, currentLap)) {
                    continue;
                }

                // A pair is only adjusted when the next bar's end is constrained to a planar
                // surface and the current bar's end is constrained to another rebar; other pairs
                // are left.
                RebarConstraintsManager nextCstManager = nextRebar.GetRebarConstraintsManager();
                RebarConstrainedHandle nextEndHandle = nextCstManager.GetAllConstrainedHandles().Where(
                    (h) => h.GetHandleType() == (nextRebarEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar)).FirstOrDefault();
                if (nextEndHandle == null) {
                    continue;
                }
                RebarConstraint nextEndConstraint = nextCstManager.GetCurrentConstraintOnHandle(nextEndHandle);
                if (nextEndConstraint == null || !nextEndConstraint.IsToSurface()) {
                    continue;
                }
                Surface nextEndSurface = nextEndConstraint.GetSurfaceForConstraintToSurface();
                if (nextEndSurface == null || !(nextEndSurface is Plane)) {
                    continue;
                }

                RebarConstraintsManager currentCstManager = currentRebar.GetRebarConstraintsManager();
                RebarConstrainedHandle currentEndHandle = currentCstManager.GetAllConstrainedHandles().Where(
                    (h) => h.GetHandleType() == (currentRebarEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar)).FirstOrDefault();
                if (currentEndHandle == null) {
                    continue;
                }
                RebarConstraint currentEndConstraint = currentCstManager.GetCurrentConstraintOnHandle(currentEndHandle);
                if (currentEndConstraint == null || !currentEndConstraint.IsToOtherRebar()) {
                    continue;
                }

                // If the current end constraint has a nonzero distance, it is first reset to zero
                // and regenerated, and the measurement is repeated from that state.
                bool extendBar = true;
                if (!MathComparisonUtils.IsAlmostZero(currentEndConstraint.GetDistanceToTargetRebar())) {
                    currentEndConstraint.SetDistanceToTargetRebar(0.0);
                    currentCstManager.SetPreferredConstraint(currentEndConstraint);
                    doc.Regenerate();

                    currentCurves = currentRebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                    currentEndCurve = currentRebarEnd == 0 ? currentCurves[0] : currentCurves[currentCurves.Count - 1];
                    currentEndPoint = currentEndCurve.GetEndPoint(currentRebarEnd);
                    XYZ currentOtherEndPoint = currentEndCurve.GetEndPoint(1 - currentRebarEnd);
                    currentEndCurve.MakeUnbound();
                    nextEndPoint = nextCurves[nextRebarEnd == 0 ? 0 : nextCurves.Count - 1].GetEndPoint(nextRebarEnd);
                    projection = currentEndCurve.Project(nextEndPoint);
                    if (projection == null) {
                        continue;
                    }
                    projectedPoint = projection.XYZPoint;
                    // If the projected point lies inside the end leg, the distances to both leg
                    // ends add up to the leg length; the next bar's end is then within the current
                    // leg, and the measured distance is subtracted.
                    double sumOfDistances = (projectedPoint - currentEndPoint).GetLength() + (projectedPoint - currentOtherEndPoint).GetLength();
                    double segmentLength = (currentEndPoint - currentOtherEndPoint).GetLength();
                    if (MathComparisonUtils.IsAlmostEqual(sumOfDistances, segmentLength)) {
                        extendBar = false;
                    }
                }
                double distanceToNextEnd = currentEndPoint.DistanceTo(projectedPoint);
                // New distance: lapLength plus the measured distance when extending, minus it
                // otherwise. Example: a lap of 2 with the next end 0.5 beyond the current end
                // gives 2.5; with it 0.5 inside the leg, 1.5.
                currentEndConstraint.SetDistanceToTargetRebar(lapLength + (extendBar ? distanceToNextEnd : -distanceToNextEnd));
                currentCstManager.SetPreferredConstraint(currentEndConstraint);
            }
            // A single regeneration at the end applies all the adjusted distances.
            doc.Regenerate();
        }

        /// <summary>
        /// Moves the lap between two spliced bars by applying the given transform to the splice plane.
        /// </summary>
        /// <returns>True if the lap was moved.</returns>
        internal static bool TransformLapPosition(Document doc, ElementId sourceRebarId, int sourceEnd, ElementId targetRebarId, int targetEnd, Transform trf)
        {
            // The bar whose end is constrained to the other bar is the splice bar. The other bar's
            // end handle, constrained elsewhere, is the one moved.
            Rebar sourceRebar = doc.GetElement(sourceRebarId) as Rebar;
            RebarConstraintsManager sourceCstManager = sourceRebar.GetRebarConstraintsManager();
            RebarConstrainedHandle sourceHandle = sourceCstManager.GetAllConstrainedHandles().FirstOrDefault(
                (h) => h.GetHandleType() == (sourceEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar));
            Rebar targetRebar = doc.GetElement(targetRebarId) as Rebar;
            RebarConstraintsManager targetCstManager = targetRebar.GetRebarConstraintsManager();
            RebarConstrainedHandle targetHandle = targetCstManager.GetAllConstrainedHandles().FirstOrDefault(
                (h) => h.GetHandleType() == (targetEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar));

            /* The constrained bar is the one whose end is not constrained to the other bar */
            Rebar spliceBar = sourceRebar;
            int spliceBarEnd = sourceEnd;
            Rebar constrainedBar = targetRebar;
            int constrainedBarEnd = targetEnd;
            RebarConstraintsManager constrainedCstManager = targetCstManager;
            RebarConstrainedHandle constrainedHandle = targetHandle;
            RebarConstraint sourceConstraint = sourceCstManager.GetCurrentConstraintOnHandle(sourceHandle);
            // If the source end's current constraint is not to the target rebar, the roles swap.
            if (!sourceConstraint.IsToOtherRebar() || sourceConstraint.GetTargetElement().Id != targetRebarId) {
                spliceBar = targetRebar;
                spliceBarEnd = targetEnd;
                constrainedBar = sourceRebar;
                constrainedBarEnd = sourceEnd;
                constrainedCstManager = sourceCstManager;
                constrainedHandle = sourceHandle;
            }

            // The moved handle's current surface must be a plane; otherwise the result is false.
            Plane handlePlane = constrainedHandle.GetHandleSurface() as Plane;
            if (handlePlane == null) {
                return false;
            }
            // The splice plane comes from the splice geometry recorded at the splice bar's end.
            RebarSpliceGeometry spliceGeometry = spliceBar.GetRebarSplice(spliceBarEnd).GetRebarSpliceGeometry();
            Plane splicePlane = Plane.CreateByNormalAndOrigin(spliceGeometry.SpliceNormal, spliceGeometry.SpliceOrigin);
            if (splicePlane == null) {
                return false;
            }
            XYZ handleNormal = handlePlane.Normal;
            XYZ transformedHandleNormal = trf.OfVector(handleNormal);
            // If trf keeps the handle normal, as a translation does, the handle is moved by the
            // shift of the splice plane along that normal. Example: a translation of 1 along the
            // normal, with the splice plane perpendicular to it, moves the handle by 1.
            if (MathComparisonUtils.IsAlmostEqual(handleNormal.DotProduct(transformedHandleNormal), 1.0)) {
                XYZ newSpliceOrigin = trf.OfPoint(splicePlane.Origin);
                XYZ newSpliceNormal = trf.OfVector(splicePlane.Normal);
                Plane newSplicePlane = Plane.CreateByNormalAndOrigin(newSpliceNormal, newSpliceOrigin);
                // A line through the handle plane's origin along its normal is intersected with
                // the old and the new splice plane; if either intersection is missing, the result
                // is false.
                Line handleLine = Line.CreateUnbound(handlePlane.Origin, handlePlane.Normal);
                XYZ currentIntersection = MathUtils.IntersectWithLine(splicePlane, handleLine);
                if (currentIntersection == null) {
                    return false;
                }
                XYZ newIntersection = MathUtils.IntersectWithLine(newSplicePlane, handleLine);
                if (newIntersection == null) {
                    return false;
                }
                constrainedHandle.Move(newIntersection - currentIntersection);
                doc.Regenerate();
                return true;
            }

            // Otherwise a new end plane is built; both bars are switched to varying bars first.
            spliceBar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars = true;
            constrainedBar.GetShapeDrivenAccessor().UseRebarConstraintsToProduceVaryingBars = true;
            double lapLength = spliceBar.GetLapLength(spliceBarEnd);
            double staggerLength = spliceBar.GetSpliceStaggerLength(spliceBarEnd);
            IList<Curve> constrainedBarCurves = constrainedBar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            if (constrainedBarCurves.Count == 0) {
                return false;
            }
            Line constrainedEndLine = constrainedBarCurves[constrainedBarEnd == 0 ? 0 : constrainedBarCurves.Count - 1] as Line;
            RebarSplice splice = spliceBar.GetRebarSplice(spliceBarEnd);
            XYZ offsetToBarEnd = XYZ.Zero;
            // Offset from the splice plane to the constrained bar's end along its end leg: half
            // the lap plus half the stagger for MiddleOfGap, the full lap plus stagger for
            // EndOfGap, none for BeginOfGap, and negated for end 0. Example: lap 2 and stagger 0.5
            // with MiddleOfGap give 1.25.
            if (splice.SplicePosition == RebarSplicePosition.MiddleOfGap) {
                offsetToBarEnd = constrainedEndLine.Direction.Normalize() * (lapLength / 2 + staggerLength / 2);
            } else if (splice.SplicePosition == RebarSplicePosition.EndOfGap) {
                offsetToBarEnd = constrainedEndLine.Direction.Normalize() * (lapLength + staggerLength);
            }
            if (constrainedBarEnd == 0) {
                offsetToBarEnd *= -1;
            }
            XYZ newPlaneOrigin = trf.OfPoint(splicePlane.Origin) + offsetToBarEnd;
            XYZ newPlaneNormal = trf.OfVector(splicePlane.Normal);
            Plane newEndPlane = Plane.CreateByNormalAndOrigin(newPlaneNormal, newPlaneOrigin);
            // The plane must be a valid target for the handle; otherwise the result is false, with
            // only the varying-bars flags already changed.
            if (!RebarConstraint.IsValidSurfaceToConstraintHandleTo(constrainedHandle, newEndPlane)) {
                return false;
            }
            constrainedCstManager.SetPreferredConstraint(RebarConstraint.CreateConstraintToSurface(constrainedHandle, newEndPlane));
            doc.Regenerate();
            // After regeneration, a surface constraint on either spliced end may be replaced by a
            // host-face or cover constraint parallel to the splice plane.
            replaceConstraintToSurfaceIfPossible(spliceBar, constrainedBar);
            return true;
        }

        /// <summary>
        /// Removes the end treatments at the spliced ends of both bars.
        /// </summary>
        internal static void removeEndTreatmentBetweenSpliceBars(BarAndSpliceInfo barAndSplInfo)
        {
            Rebar barAtStart = barAndSplInfo.m_doc.GetElement(barAndSplInfo.m_barAtStart) as Rebar;
            Rebar barAtEnd = barAndSplInfo.m_doc.GetElement(barAndSplInfo.m_barAtEnd) as Rebar;
            if (barAtStart == null || barAtEnd == null) {
                return;
            }
            // Each bar's spliced end is the one opposite its free end recorded in the info; its
            // end treatment is cleared by setting InvalidElementId.
            barAtStart.SetEndTreatmentTypeId(1 - barAndSplInfo.m_barEndAtStart, ElementId.InvalidElementId);
            barAtEnd.SetEndTreatmentTypeId(1 - barAndSplInfo.m_barEndAtEnd, ElementId.InvalidElementId);
        }

        /// <summary>
        /// Finds a host face or cover constraint for the handle whose face is parallel to the splice plane.
        /// Automatic candidates are checked first, then the candidates to the host and its direct neighbors.
        /// </summary>
        private static RebarConstraint findAutomaticConstraintOrientedAsSplicePlane(Rebar rebar, RebarConstrainedHandle rebarHandle, Plane splicePlane)
        {
            if (rebar == null || rebarHandle == null || splicePlane == null) {
                return null;
            }
            // Picks from a list of host-face or cover constraints whose planar target face, mapped
            // through faceTransform, is parallel to the splice normal. A cover constraint within
            // half a bar diameter is returned at once; otherwise the host-face constraint with the
            // smallest absolute distance wins. Example: with a half diameter of 0.025, a cover
            // distance of 0.01 returns that cover constraint.
            Func<List<RebarConstraint>, RebarConstraint> findConstraintParallelToSplicePlane = (List<RebarConstraint> listOfConstraints) => {
                double minDistance = -1.0;
                RebarConstraint closestConstraint = null;
                // Without a bar type the half diameter stays 0, so no cover constraint can
                // qualify.
                RebarBarType barType = rebar.Document.GetElement(rebar.GetTypeId()) as RebarBarType;
                double halfBarDiameter = 0.0;
                if (barType != null) {
                    halfBarDiameter = barType.BarModelDiameter / 2;
                }
                foreach (RebarConstraint constraint in listOfConstraints) {
                    if (!constraint.IsToHostFaceOrCover()) {
                        continue;
                    }
                    Transform faceTransform = Transform.Identity;
                    PlanarFace face = constraint.GetTargetHostFaceAndTransform(0, faceTransform) as PlanarFace;
                    if (face == null) {
                        continue;
                    }
                    XYZ faceNormal = faceTransform.OfVector(face.FaceNormal);
                    if (!MathUtils.IsParallelTo(faceNormal, splicePlane.Normal)) {
                        continue;
                    }
                    if (constraint.IsToCover()) {
                        if (MathComparisonUtils.IsLessThan(Math.Abs(constraint.GetDistanceToTargetCover()), halfBarDiameter)) {
                            return constraint;
                        }
                        continue;
                    }
                    double distance = Math.Abs(constraint.GetDistanceToTargetHostFace());
                    if (MathComparisonUtils.IsAlmostEqual(minDistance, -1.0) || MathComparisonUtils.IsLessThan(distance, minDistance)) {
                        closestConstraint = constraint;
                        minDistance = distance;
                    }
                }
                return closestConstraint;
            };

            // Automatic candidates are tried first, and a hit ends the search.
            List<RebarConstraint> candidates = rebar.GetRebarConstraintsManager().GetAutomaticConstraintCandidatesForHandle(rebarHandle).ToList();
            RebarConstraint foundConstraint = findConstraintParallelToSplicePlane(candidates);
            if (foundConstraint != null) {
                return foundConstraint;
            }
            RebarShape shape = rebar.Document.GetElement(rebar.GetShapeId()) as RebarShape;
            // Stirrups and ties stop here with null; other bars also search candidates to the host
            // and its direct neighbors.
            if (shape == null || shape.RebarStyle == RebarStyle.StirrupTie) {
                return null;
            }
            candidates.Clear();
            // The host is added to its neighbors' set so that all of them are queried for this
            // handle.
            ISet<ElementId> hostIds = RebarHostData.GetRebarHostDirectNeighbors(rebar.Document.GetElement(rebar.GetHostId()));
            hostIds.Add(rebar.GetHostId());
            foreach (ElementId hostId in hostIds) {
                candidates.AddRange(rebar.GetRebarConstraintsManager().GetConstraintCandidatesForHandle(rebarHandle, hostId));
            }
            return findConstraintParallelToSplicePlane(candidates);
        }

        /// <summary>
        /// When the spliced end of one of the two bars is constrained to a surface, replaces that constraint, if possible,
        /// with a host face or cover constraint oriented as the splice plane.
        /// </summary>
        /// <param name="firstRebar">Rebar to process (first bar in PC).</param>
        /// <param name="secondRebar">Neighbor rebar in chain.</param>
        internal static void replaceConstraintToSurfaceIfPossible(Rebar firstRebar, Rebar secondRebar)
        {
            if (firstRebar == null || secondRebar == null) {
                return;
            }

            int firstRebarEndSplice = -1;
            int secondRebarEndSplice = -1;
            RebarSpliceGeometry spliceGeometry = null;
            // Finds firstRebar's splice naming secondRebar and takes its ends and geometry;
            // without such a splice nothing changes.
            for (int i = 0; i < 2; i++) {
                RebarSplice rSplice = firstRebar.GetRebarSplice(i);
                if (rSplice != null && rSplice.ConnectedRebarId == secondRebar.Id) {
                    firstRebarEndSplice = i;
                    secondRebarEndSplice = rSplice.ConnectedRebarEnd;
                    spliceGeometry = rSplice.GetRebarSpliceGeometry();
                    break;
                }
            }
            if (firstRebarEndSplice == -1 || secondRebarEndSplice == -1 || spliceGeometry == null) {
                return;
            }

            RebarHandleType firstBarHandleType = firstRebarEndSplice == 0 ?
                RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;
            RebarHandleType secondBarHandleType = secondRebarEndSplice == 0 ?
                RebarHandleType.StartOfBar : RebarHandleType.EndOfBar;

            RebarConstrainedHandle firstBarHandle = firstRebar.GetRebarConstraintsManager().GetAllHandles().Where(
                (h) => h.GetHandleType() == firstBarHandleType).FirstOrDefault();
            RebarConstrainedHandle secondBarHandle = secondRebar.GetRebarConstraintsManager().GetAllHandles().Where(
                (h) => h.GetHandleType() == secondBarHandleType).FirstOrDefault();

            Rebar changedBar = null;
            RebarConstraint replaceConstraint = null;
            // At most one bar changes: firstRebar's spliced end if it is constrained to a surface,
            // otherwise secondRebar's.
            RebarConstraint currentConstraint = firstRebar.GetRebarConstraintsManager().GetCurrentConstraintOnHandle(firstBarHandle);
            if (currentConstraint != null && currentConstraint.IsToSurface()) {
                changedBar = firstRebar;
                replaceConstraint = findAutomaticConstraintOrientedAsSplicePlane(firstRebar, firstBarHandle,
                    Plane.CreateByNormalAndOrigin(spliceGeometry.SpliceNormal, spliceGeometry.SpliceOrigin));
            } else {
                RebarConstraint currentConstraintSecondCase = secondRebar.GetRebarConstraintsManager().GetCurrentConstraintOnHandle(secondBarHandle);
                if (currentConstraintSecondCase != null && currentConstraintSecondCase.IsToSurface()) {
                    changedBar = secondRebar;
                    replaceConstraint = findAutomaticConstraintOrientedAsSplicePlane(secondRebar, secondBarHandle,
                        Plane.CreateByNormalAndOrigin(spliceGeometry.SpliceNormal, spliceGeometry.SpliceOrigin));
                }
            }

            // Without a suitable replacement, the surface constraint stays.
            if (replaceConstraint != null) {
                changedBar.GetRebarConstraintsManager().SetPreferredConstraint(replaceConstraint);
                changedBar.Document.Regenerate();
            }
        }

        /// <summary>
        /// Process the shift change operation in a splice type, changing it in the full set of pair of bars using the concrete
        /// splice type. In this procedure, all the affected splices are re-oriented and the positionate constraints are redone if 
        /// previously existed.
        /// </summary>
        /// <param name="doc">Document reference in which to operate.</param>
        /// <param name="spliceTypeId">Splice type to apply the change operation.</param>
        internal static void processBarShiftChangeInType(Document doc, ElementId spliceTypeId)
        {
            // A missing document or splice type returns without any work.
            if (doc == null || doc.GetElement(spliceTypeId) == null) {
                return;
            }
            /* Find all rebars in a doc */
            FilteredElementCollector filteredCollect = new FilteredElementCollector(doc);
            // Every Rebar in the document is scanned.
            filteredCollect.OfClass(typeof(Rebar));

            /* To avoid doing operation twice */
            ISet<ElementId> solvedRebars = new HashSet<ElementId>();
            // solvedRebars holds every bar of the chains already processed, so each chain is
            // handled once even when several of its bars use the type.
            FilteredElementIterator elUsingSpliceIterator = filteredCollect.GetElementIterator();
            while (!elUsingSpliceIterator.IsDone()) {
                Rebar rbIter = elUsingSpliceIterator.Current as Rebar;
                if (rbIter != null && !solvedRebars.Contains(rbIter.Id)) {
                    for (int iEnd = 0; iEnd < 2; iEnd++) {
                        RebarSplice spliceIter = rbIter.GetRebarSplice(iEnd);
                        // A bar qualifies if the splice at either of its ends has this type; its
                        // whole chain is then processed and added to solvedRebars.
                        if (spliceIter != null && spliceIter.SpliceTypeId == spliceTypeId) {
                            processBarShiftChangeInTypeForChain(doc, spliceTypeId, rbIter);
                            List<ElementId> chain = generateChainOfSplices(rbIter).ToList();
                            chain.ForEach((barId) => { solvedRebars.Add(barId); });
                            break;
                        }
                    }
                }
                elUsingSpliceIterator.MoveNext();
            }
        }

        /// <summary>
        /// Process a change shift in a pair that starts in rebar.
        /// Constraints and additional actions are done under the same change conditions.
        /// </summary>
        /// <param name="doc">Document to process.</param>
        /// <param name="spliceTypeId">Splice type to be used when change directions of bars.</param>
        /// <param name="rebar">Bar to process that holds a concrete splice type as the parameter to modify.</param>
        private static void processBarShiftChangeInTypeForChain(Document doc, ElementId spliceTypeId, Rebar rebar)
        {
            IList<ElementId> chain = generateChainOfSplices(rebar);
            // Chains of fewer than two bars have no pair to change.
            if (chain.Count < 2) {
                return;
            }
            // The new shift option is read once for the type.
            RebarSpliceShiftOption newShift = RebarSpliceTypeUtils.GetShiftOption(doc, spliceTypeId);

            // Each adjacent pair whose earlier bar has a splice of this type naming the later bar
            // is re-shifted; splices of other types are left.
            for (int indexChain = 0; indexChain < chain.Count - 1; indexChain++) {
                Rebar barRebarIter = doc.GetElement(chain[indexChain]) as Rebar;
                for (int indexEnd = 0; indexEnd < 2; indexEnd++) {
                    RebarSplice barSpliceIter = barRebarIter.GetRebarSplice(indexEnd);
                    if (barSpliceIter == null || barSpliceIter.SpliceTypeId != spliceTypeId ||
                        barSpliceIter.ConnectedRebarId != chain[indexChain + 1]) {
                        continue;
                    }
                    /* Alternate bars if necessary */
                    changeShiftForBarInChain(barRebarIter, indexEnd, newShift, chain);
                }
            }
        }

        /// <summary>
        /// Change the shift type of barInChain, rearranging the bars such that the new shift fulfils the specifications.
        /// </summary>
        /// <param name="barInChain">Bar of pair in chain that has the splice type to modify the shift type.</param>
        /// <param name="barEnd">End of the bar where the the target splice is connected.</param>
        /// <param name="newShift">Shift type to be assigned to the splice connection of barEnd in barInChain</param>
        /// <param name="spliceChain">Chain of splices where barInChain is in. First is obtained by starting by the start.</param>
        internal static void changeShiftForBarInChain(Rebar barInChain, int barEnd, RebarSpliceShiftOption newShift, IList<ElementId> spliceChain = null)
        {
            Document doc = barInChain.Document;

            // Precondition: barInChain has a splice at barEnd, and the bar it connects to is in
            // the document.
            RebarSplice barSplice = barInChain.GetRebarSplice(barEnd);
            if (spliceChain == null) {
                spliceChain = generateChainOfSplices(barInChain);
            }
            // Makes barInChain the earlier bar of the pair in chain order; otherwise the bars,
            // their indices and their splices are swapped.
            int indexInToChainStartBar = spliceChain.IndexOf(barInChain.Id);
            Rebar connectedRebarInChain = doc.GetElement(barSplice.ConnectedRebarId) as Rebar;
            RebarSplice connectedSplice = connectedRebarInChain.GetRebarSplice(barSplice.ConnectedRebarEnd);
            int indexInToChainEndBar = spliceChain.IndexOf(connectedRebarInChain.Id);
            if (indexInToChainEndBar < indexInToChainStartBar) {
                Rebar temp = connectedRebarInChain;
                connectedRebarInChain = barInChain;
                barInChain = temp;

                int tempIndex = indexInToChainEndBar;
                indexInToChainEndBar = indexInToChainStartBar;
                indexInToChainStartBar = tempIndex;

                RebarSplice tempSplice = connectedSplice;
                connectedSplice = barSplice;
                barSplice = tempSplice;
            }

            /* Check whether we alternate once we have set the bars in the new arrangement */
            bool shiftOrientationMode = false;
            // For a non-shifting type with no chain bar lying off its predecessor's plane, the
            // pair is alternated as in a lone-bar split. Every splice of the bars up to the
            // earlier bar is then marked true.
            if (newShift != RebarSpliceShiftOption.ShiftBars && !isSpliceChainShifting(barInChain, true, spliceChain)) {
                /* Alternate the chain */
                shiftOrientationMode = true;
                arrangeRebar(barInChain, connectedRebarInChain, BarAlternatingCondition.BarPlaneMovesUp);
                arrangeRebar(connectedRebarInChain, barInChain, BarAlternatingCondition.OOPEMovesDown, true);

                /* Set src to facilitate constraint creation.
                 * Set always OOP up
                 */
                for (int index = 0; index <= indexInToChainStartBar; index++) {
                    Rebar chainBarFirstPart = doc.GetElement(spliceChain[index]) as Rebar;
                    for (int i = 0; i < 2; i++) {
                        RebarSplice iterSpl = chainBarFirstPart.GetRebarSplice(i);
                        if (iterSpl != null) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(chainBarFirstPart, iterSpl.ConnectedRebarId, i, true,
                                iterSpl.SpliceTypeId, iterSpl.SplicePosition);
                        }
                    }
                }
                // Every splice of the bars after the earlier bar, including its partner, is marked
                // false.
                for (int index = indexInToChainStartBar + 1; index < spliceChain.Count; index++) {
                    Rebar chainBarSecondPart = doc.GetElement(spliceChain[index]) as Rebar;
                    for (int i = 0; i < 2; i++) {
                        RebarSplice iterSpl = chainBarSecondPart.GetRebarSplice(i);
                        if (iterSpl != null) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(chainBarSecondPart, iterSpl.ConnectedRebarId, i, false,
                                iterSpl.SpliceTypeId, iterSpl.SplicePosition);
                        }
                    }
                }
            } else if (newShift == RebarSpliceShiftOption.ShiftBars) {
                /* Destroy 0 constraints to synchronize variation of multiple bars at the same type */
                RebarConstraintsManager rebarCstManager = barInChain.GetRebarConstraintsManager();
                // For ShiftBars, the earlier bar's plane constraint is set to zero distance
                // without clear spacing, and so is its extent constraint for layouts other than
                // Single and NumberWithSpacing; then the document regenerates.
                RebarConstrainedHandle rebarStartHandle = rebarCstManager.GetAllHandles().Where((h) => {
                    return h.GetHandleType() == RebarHandleType.RebarPlane;
                }).FirstOrDefault();
                RebarConstrainedHandle rebarEndHandle = null;
                if (barInChain.LayoutRule != RebarLayoutRule.Single && barInChain.LayoutRule != RebarLayoutRule.NumberWithSpacing) {
                    rebarEndHandle = rebarCstManager.GetAllHandles().Where((h) => {
                        return h.GetHandleType() == RebarHandleType.OutOfPlaneExtent;
                    }).FirstOrDefault();
                }
                RebarConstraint constraintSetInStart = rebarCstManager.GetCurrentConstraintOnHandle(rebarStartHandle);
                constraintSetInStart.SetToUseClearBarSpacing(false);
                constraintSetInStart.SetDistanceToTargetRebar(0.0);
                rebarCstManager.SetPreferredConstraint(constraintSetInStart);
                if (rebarEndHandle != null) {
                    RebarConstraint constraintSetInEnd = rebarCstManager.GetCurrentConstraintOnHandle(rebarEndHandle);
                    constraintSetInEnd.SetToUseClearBarSpacing(false);
                    constraintSetInEnd.SetDistanceToTargetRebar(0.0);
                    rebarCstManager.SetPreferredConstraint(constraintSetInEnd);
                }
                doc.Regenerate();
            }

            /* If the chain was not alternated here, restore the first part of the chain */
            if (!shiftOrientationMode) {
                // Unless the chain was alternated above, every pair from the chain start to the
                // earlier bar is re-arranged and its splice info rewritten; the partner bar at
                // indexInToChainStartBar + 1 keeps its own info.
                for (int indexChain = 0; indexChain <= indexInToChainStartBar; indexChain++) {
                    Rebar barIterChainFirstPart = doc.GetElement(spliceChain[indexChain]) as Rebar;
                    Rebar barIterChainSecondPart = doc.GetElement(spliceChain[indexChain + 1]) as Rebar;
                    if (barIterChainFirstPart != null && barIterChainSecondPart != null) {
                        /* From start index */
                        RebarSplice connectedSplice0 = barIterChainFirstPart.GetRebarSplice(0);
                        // End 0's splice is used if it names the next bar, otherwise end 1's.
                        if (connectedSplice0 == null || connectedSplice0.ConnectedRebarId != barIterChainSecondPart.Id) {
                            connectedSplice0 = barIterChainFirstPart.GetRebarSplice(1);
                        }
                        /* Not changed the shift in processedRebar, so the shift is the same that in the edited splices */
                        bool oopMovesUp = !ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(connectedSplice0);
                        // The pair is physically re-placed only when its splice type is not
                        // ShiftBars; the splice info is rewritten in either case.
                        if (
                            RebarSpliceTypeUtils.GetShiftOption(doc, connectedSplice0.SpliceTypeId) != RebarSpliceShiftOption.ShiftBars)
                        {
                            arrangeRebar(barIterChainFirstPart, barIterChainSecondPart, oopMovesUp ? BarAlternatingCondition.OOPEMovesUp :
                                BarAlternatingCondition.OOPEMovesDown);
                        }
                        ReinfUtilitiesWrapper.SetSpliceInfo(barIterChainFirstPart, barIterChainSecondPart.Id, connectedSplice0.SourceRebarEnd, oopMovesUp,
                            connectedSplice0.SpliceTypeId, connectedSplice0.SplicePosition);
                        // Writing onto the partner bar is skipped for the pair that contains the
                        // earlier bar itself.
                        if (indexChain != indexInToChainStartBar) {
                            ReinfUtilitiesWrapper.SetSpliceInfo(barIterChainSecondPart, barIterChainFirstPart.Id, connectedSplice0.ConnectedRebarEnd,
                                RebarSpliceTypeUtils.GetShiftOption(doc, connectedSplice0.SpliceTypeId) == RebarSpliceShiftOption.ShiftBars ?
                                    oopMovesUp : !oopMovesUp, connectedSplice0.SpliceTypeId, connectedSplice0.SplicePosition);
                        }
                    }
                }
            }

            /* Second half of the chain. Start at start rebar to the end of chain, checking whether the chain shifts or not */
            if (newShift == RebarSpliceShiftOption.ShiftBars && !isSpliceChainShifting(barInChain, true, spliceChain)) {
                // For ShiftBars with no chain bar off its predecessor's plane, the earlier bar
                // moves one diameter, as in UnifyRebars: the bar plane goes down when its last
                // read splice is parallel, otherwise the extent goes up. Example: a diameter of
                // 0.05 with a parallel flag moves the plane handle by -0.05.
                bool shouldMoveBPDown = false;
                for (int i = 0; i < 2; i++) {
                    RebarSplice barSplice0 = barInChain.GetRebarSplice(i);
                    if (barSplice0 != null) {
                        shouldMoveBPDown = ReinfUtilitiesWrapper.IsSpliceDirectionParallelToDistributionPath(barSplice0);
                    }

                }

                /* OOP movement to alternation */
                RebarConstrainedHandle handleToMove = barInChain.GetRebarConstraintsManager().GetAllHandles().Where((h) => {
                    return h.GetHandleType() == (shouldMoveBPDown ? RebarHandleType.RebarPlane : RebarHandleType.OutOfPlaneExtent);
                }).FirstOrDefault();
                if (handleToMove != null) {
                    XYZ directionToMove = barInChain.LayoutRule == RebarLayoutRule.Single ? barInChain.GetShapeDrivenAccessor().Normal :
                        barInChain.GetShapeDrivenAccessor().GetDistributionPath().Direction.Normalize();
                    if (shouldMoveBPDown) {
                        directionToMove *= -1;
                    }
                    RebarBarType rbt = doc.GetElement(barInChain.GetTypeId()) as RebarBarType;
                    handleToMove.Move(directionToMove * rbt.BarModelDiameter);
                    doc.Regenerate();
                }
            }
        }
    }
}
