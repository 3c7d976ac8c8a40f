/*
 * Checks the layout-changed updater, which runs when a transaction commits, on the middle and last
 * bars of a chain spliced at 3 and 7. Each test first frees the first bar's out-of-plane extent
 * handle and then moves or re-lays the pair in one transaction. The first test expects the updater
 * to re-constrain the pair. The theory expects the model after commit to equal a snapshot taken
 * just before it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class RebarLayoutChangedUpdaterTests
    {
        [Fact]
        public void CommittingALayoutChange_FiresTheUpdaterAndRearrangesTheSplicedPair()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);
            Rebar first = model.Bar(chain[1]);
            Rebar second = model.Bar(chain[2]);
            // The extent handle starts with no preferred constraint, so the extent constraint
            // checked after commit can only come from the updater.
            RemoveExtentConstraint(first);

            model.InTransaction(() =>
            {
                // Shifting the second bar's plane by one bar diameter along its distribution path
                // puts the pair in two planes; both bars then get the same fixed-number layout, 4
                // bars over 1.5.
                RevitModel.MoveHandle(second, RebarHandleType.RebarPlane, second.GetShapeDrivenAccessor().GetDistributionPath().Direction * RevitModel.Diameter);
                first.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
                second.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
            });

            // The shared lap must read false on the first bar's side and true on the second bar's
            // side, and the first bar's other lap stays false.
            Assert.False(first.GetRebarSplice(0).SpliceDirParallelToDistribPath);
            Assert.False(first.GetRebarSplice(1).SpliceDirParallelToDistribPath);
            Assert.True(second.GetRebarSplice(0).SpliceDirParallelToDistribPath);
            // The first bar's extent handle must now sit on the second bar's extent, measured with
            // clear spacing and pointing +Y from the target.
            RebarConstraint extent = RevitModel.Constraint(first, RebarHandleType.OutOfPlaneExtent);
            Assert.Equal(second.Id, extent.GetTargetElement().Id);
            Assert.Equal(TargetRebarConstraintType.OutOfPlaneExtent, extent.GetTargetRebarConstraintType());
            Assert.True(extent.IsUsingClearBarSpacing());
            Assert.True(extent.GetDirectionFromTargetToConstrainedHandle(true).IsAlmostEqualTo(XYZ.BasisY));
        }

        [Theory]
        [InlineData("one plane")]
        [InlineData("different layout rules")]
        [InlineData("single layouts")]
        [InlineData("only one bar changed")]
        public void TheUpdater_LeavesAPairAlone(string pair)
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);
            Rebar first = model.Bar(chain[1]);
            Rebar second = model.Bar(chain[2]);
            RemoveExtentConstraint(first);
            string before = null;

            model.InTransaction(() =>
            {
                // Each case breaks one condition: "one plane" skips the move, "different layout
                // rules" makes only the second bar single, "single layouts" makes both single, and
                // "only one bar changed" leaves the second bar's layout untouched.
                if (pair != "one plane")
                {
                    RevitModel.MoveHandle(second, RebarHandleType.RebarPlane, XYZ.BasisY * RevitModel.Diameter);
                }
                if (pair == "single layouts")
                {
                    first.GetShapeDrivenAccessor().SetLayoutAsSingle();
                }
                else
                {
                    first.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
                }
                if (pair == "single layouts" || pair == "different layout rules")
                {
                    second.GetShapeDrivenAccessor().SetLayoutAsSingle();
                }
                else if (pair != "only one bar changed")
                {
                    second.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
                }
                // The snapshot is taken inside the transaction, after the edits but before Commit
                // runs the updater, so equality after commit means the updater changed nothing.
                before = model.Snapshot();
            });

            Assert.Equal(before, model.Snapshot());
        }

        /// <summary>
        /// Used before the edits, so that the extent constraint asserted later is not one left over
        /// from splicing.
        /// </summary>
        private static void RemoveExtentConstraint(Rebar bar)
        {
            bar.GetRebarConstraintsManager().RemovePreferredConstraintFromHandle(RevitModel.Handle(bar, RebarHandleType.OutOfPlaneExtent));
        }
    }
}
