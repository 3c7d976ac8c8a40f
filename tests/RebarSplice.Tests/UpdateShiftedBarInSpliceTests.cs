/*
 * Tests UpdateShiftedBarInSplice on a chain split at 3 and 7, whose parts run from 0 to 3.5, 2.5
 * to 7.5 and 6.5 to 10. A chain in one plane, updated from either side of the second lap, must end
 * with the arrangement the shared helper checks. A chain whose last bar was moved into a second
 * plane must be left as it was. Splitting a bar whose other lap shifts bars must make the new
 * part's array one diameter shorter.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class UpdateShiftedBarInSpliceTests
    {
        [Fact]
        public void UpdateShiftedBarInSplice_AlternatesAChainLyingInOnePlane()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);

            model.InTransaction(() => model.Server.UpdateShiftedBarInSplice(model.Document, chain[1], 1));

            AssertAlternatedAtTheSecondLap(model, chain);
        }

        [Fact]
        public void UpdateShiftedBarInSplice_CalledForTheLaterBarArrangesTheEarlierOne()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);

            // This call comes from the last bar's end 0 and must give the same result as the call
            // from the middle bar's end 1.
            model.Server.UpdateShiftedBarInSplice(model.Document, chain[2], 0);

            AssertAlternatedAtTheSecondLap(model, chain);
            // The last bar stays the target and gets no plane constraint of its own.
            Assert.Null(RevitModel.Constraint(model.Bar(chain[2]), RebarHandleType.RebarPlane));
        }

        [Fact]
        public void UpdateShiftedBarInSplice_DoesNotAlternateAChainWhoseBarsLieInTwoPlanes()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);
            Rebar last = model.Bar(chain[2]);
            // Moving the last bar's plane by one diameter along Y puts the chain in two planes
            // before the call.
            RevitModel.MoveHandle(last, RebarHandleType.RebarPlane, XYZ.BasisY * RevitModel.Diameter);
            double lastArrayLength = last.GetShapeDrivenAccessor().ArrayLength;

            model.Server.UpdateShiftedBarInSplice(model.Document, chain[1], 1);

            Assert.False(model.Bar(chain[1]).GetRebarSplice(1).SpliceDirParallelToDistribPath);
            // The last bar's array length is unchanged, so it was not shifted.
            Assert.Equal(lastArrayLength, last.GetShapeDrivenAccessor().ArrayLength);
        }

        [Fact]
        public void SpliceRebar_AlternatesANewLapWhenTheRestOfTheChainShiftsBars()
        {
            using var model = new RevitModel();
            RebarSpliceType shiftingType = model.NewShiftingSpliceType();
            // The first lap, at 3, uses the shifting type; the second split, at 7, uses the
            // default type.
            IList<ElementId> firstSplit = model.Splice(model.NewBar(0, 10), shiftingType.Id, RebarSplicePosition.MiddleOfGap, 3);

            IList<ElementId> secondSplit = model.Splice(model.Bar(firstSplit[1]), 7);

            double middleArrayLength = model.Bar(secondSplit[0]).GetShapeDrivenAccessor().ArrayLength;
            double lastArrayLength = model.Bar(secondSplit[1]).GetShapeDrivenAccessor().ArrayLength;
            // The new last bar's array must be one diameter, 0.05, shorter than the middle bar's.
            Assert.Equal(middleArrayLength - RevitModel.Diameter, lastArrayLength, 9);
        }

        private static void AssertAlternatedAtTheSecondLap(RevitModel model, IList<ElementId> chain)
        {
            // The first lap's flag must be true on both sides, and the second lap's must be true
            // on the middle bar and false on the last bar. The middle bar's plane must be
            // constrained to the last bar's plane with clear spacing.
            Assert.True(model.Bar(chain[0]).GetRebarSplice(1).SpliceDirParallelToDistribPath);
            Assert.True(model.Bar(chain[1]).GetRebarSplice(0).SpliceDirParallelToDistribPath);
            Assert.True(model.Bar(chain[1]).GetRebarSplice(1).SpliceDirParallelToDistribPath);
            Assert.False(model.Bar(chain[2]).GetRebarSplice(0).SpliceDirParallelToDistribPath);
            RebarConstraint plane = RevitModel.Constraint(model.Bar(chain[1]), RebarHandleType.RebarPlane);
            Assert.Equal(chain[2], plane.GetTargetElement().Id);
            Assert.Equal(TargetRebarConstraintType.RebarPlane, plane.GetTargetRebarConstraintType());
            Assert.True(plane.IsUsingClearBarSpacing());
        }
    }
}
