/*
 * Tests the updater that runs when a splice type's shift option is changed in a committed
 * transaction. A chain using that type gets its bars shifted, and a chain with two laps of the
 * type is handled once. Changing a type that no bar uses leaves the snapshot unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class SpliceTypeShiftBarsUpdaterTests
    {
        [Fact]
        public void CommittingAShiftOptionChange_FiresTheUpdaterAndShiftsTheChain()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 5);
            Rebar first = model.Bar(chain[0]);
            // The array length is recorded before the change, so the extent move can be measured
            // as the difference.
            double arrayLength = first.GetShapeDrivenAccessor().ArrayLength;

            model.InTransaction(() => RebarSpliceTypeUtils.SetShiftOption(model.Document, model.SpliceType.Id, RebarSpliceShiftOption.ShiftBars));

            // After the shift, neither the plane constraint nor the extent constraint of the first
            // bar uses clear spacing.
            Assert.False(RevitModel.Constraint(first, RebarHandleType.RebarPlane).IsUsingClearBarSpacing());
            Assert.False(RevitModel.Constraint(first, RebarHandleType.OutOfPlaneExtent).IsUsingClearBarSpacing());
            // The bar starts at y=0, so the start point's Y is how far the plane moved; the shift
            // can go into the plane or the extent, and the two moves must add up to one diameter,
            // 0.05.
            double planeMove = first.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0).Y;
            double extentMove = first.GetShapeDrivenAccessor().ArrayLength - arrayLength;
            Assert.Equal(RevitModel.Diameter, System.Math.Abs(planeMove) + System.Math.Abs(extentMove), 9);
        }

        [Fact]
        public void TheUpdater_ProcessesAChainWithTwoSplicesOfTheTypeOnce()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);

            model.InTransaction(() => RebarSpliceTypeUtils.SetShiftOption(model.Document, model.SpliceType.Id, RebarSpliceShiftOption.ShiftBars));

            bool[] flags = chain.Select(model.Bar).SelectMany(b => new[] { 0, 1 }.Select(b.GetRebarSplice))
                .Where(s => s != null).Select(s => s.SpliceDirParallelToDistribPath).ToArray();
            // Two laps give four flags, one on each side of each lap, and all of them are expected
            // to be false.
            Assert.Equal(new[] { false, false, false, false }, flags);
        }

        [Fact]
        public void ChangingATypeNoBarUses_ChangesNothing()
        {
            using var model = new RevitModel();
            model.Splice(model.NewBar(0, 10), 3, 7);
            RebarSpliceType unusedType = null;
            model.InTransaction(() => unusedType = RebarSpliceType.Create(model.Document, RebarSpliceShiftOption.NoShiftBars, 0));
            string before = model.Snapshot();

            // unusedType was created after splicing, so no lap refers to it.
            model.InTransaction(() => RebarSpliceTypeUtils.SetShiftOption(model.Document, unusedType.Id, RebarSpliceShiftOption.ShiftBars));

            Assert.Equal(before, model.Snapshot());
        }
    }
}
