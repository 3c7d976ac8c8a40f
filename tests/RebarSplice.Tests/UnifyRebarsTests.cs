/*
 * Tests the server's UnifyRebars, which joins two spliced bars into one. The result takes the
 * outer ends of the pair and inherits the pair's outer links, and bars spliced start to start are
 * joined at their free ends. A shifting lap at the end of the pair keeps its flag, and ids that
 * are not bars give an invalid id with no change.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class UnifyRebarsTests
    {
        [Fact]
        public void UnifyRebars_ReplacesTwoSplicedBarsWithOneBarInTheChain()
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);

            ElementId unifiedId = null;
            // Joining the first two parts of a 3-and-7 chain, 0 to 3.5 and 2.5 to 7.5, gives one
            // bar from 0 to 7.5.
            model.InTransaction(() => unifiedId = model.Server.UnifyRebars(model.Document, chain[0], chain[1]));

            Rebar unified = model.Bar(unifiedId);
            Assert.Equal(new[] { 0, 7.5 }, RevitModel.Span(unified));
            // The unified bar takes over the lap at 7: its end 1 links to the last part's end 0
            // and back, and its end 0 has no splice because the chain starts there.
            Assert.Equal(chain[2], unified.GetRebarSplice(1).ConnectedRebarId);
            Assert.Equal(0, unified.GetRebarSplice(1).ConnectedRebarEnd);
            Assert.Null(unified.GetRebarSplice(0));
            Assert.Equal(unifiedId, model.Bar(chain[2]).GetRebarSplice(0).ConnectedRebarId);
            Assert.Equal(1, model.Bar(chain[2]).GetRebarSplice(0).ConnectedRebarEnd);
            Assert.Null(model.Document.GetElement(chain[0]));
            Assert.Null(model.Document.GetElement(chain[1]));
        }

        [Fact]
        public void UnifyRebars_JoinsTheFreeEndsOfAPairSplicedStartToStart()
        {
            using var model = new RevitModel();
            // The first bar is drawn from 3.5 back to 0, so the lap from 2.5 to 3.5 joins the two
            // bars' start ends.
            Rebar reversed = model.NewBar(3.5, 0);
            Rebar forward = model.NewBar(2.5, 10);
            // Splice info is written directly on both bars, each naming the other's end 0, instead
            // of being built by the server.
            ReinfUtilitiesWrapper.SetSpliceInfo(reversed, forward.Id, 0, true, model.SpliceType.Id, RebarSplicePosition.MiddleOfGap);
            ReinfUtilitiesWrapper.SetSpliceInfo(forward, reversed.Id, 0, false, model.SpliceType.Id, RebarSplicePosition.MiddleOfGap);

            ElementId unifiedId = model.Server.UnifyRebars(model.Document, reversed.Id, forward.Id);

            IList<Curve> curves = model.Bar(unifiedId).GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            Assert.Single(curves);
            // The end x values are sorted because the direction of the joined bar is not asserted.
            Assert.Equal(new[] { 0, 10.0 }, new[] { curves[0].GetEndPoint(0).X, curves[0].GetEndPoint(1).X }.OrderBy(x => x));
        }

        [Fact]
        public void UnifyRebars_LeavesBothBarsOfAShiftBarsSpliceInTheChainWithTheSameFlag()
        {
            using var model = new RevitModel();
            RebarSpliceType shiftingType = model.NewShiftingSpliceType();
            // A shifting-type lap at x=2 splits a bar from 0 to 12 into 0 to 2.5 and 1.5 to 12;
            // the second part is then split at 5, 7 and 9 with the default type, so chain[0]
            // carries the shifting lap at its end 0.
            IList<ElementId> shifted = model.Splice(model.NewBar(0, 12), shiftingType.Id, RebarSplicePosition.MiddleOfGap, 2);
            IList<ElementId> chain = model.Splice(model.Bar(shifted[1]), 5, 7, 9);
            Rebar first = model.Bar(shifted[0]);

            ElementId unifiedId = model.Server.UnifyRebars(model.Document, chain[1], chain[2]);

            // Joining two inner parts must leave chain[0]'s lap with the first bar unchanged, so
            // its flag still equals the first bar's side.
            Assert.Equal(first.GetRebarSplice(1).SpliceDirParallelToDistribPath, model.Bar(chain[0]).GetRebarSplice(0).SpliceDirParallelToDistribPath);

            // Joining chain[0] into the result moves the shifting lap to the unified bar's end 0,
            // which must keep the link to the first bar and the same flag.
            unifiedId = model.Server.UnifyRebars(model.Document, chain[0], unifiedId);

            Assert.Equal(shifted[0], model.Bar(unifiedId).GetRebarSplice(0).ConnectedRebarId);
            Assert.Equal(first.GetRebarSplice(1).SpliceDirParallelToDistribPath, model.Bar(unifiedId).GetRebarSplice(0).SpliceDirParallelToDistribPath);
        }

        [Fact]
        public void UnifyRebars_GivesAnInvalidIdAndChangesNothingForIdsThatAreNotBars()
        {
            using var model = new RevitModel();
            model.Splice(model.NewBar(0, 10), 3);
            string before = model.Snapshot();

            // The bar type id and the splice type id are valid elements but not bars.
            Assert.Equal(ElementId.InvalidElementId, model.Server.UnifyRebars(model.Document, model.BarType.Id, model.SpliceType.Id));

            Assert.Equal(before, model.Snapshot());
        }
    }
}
