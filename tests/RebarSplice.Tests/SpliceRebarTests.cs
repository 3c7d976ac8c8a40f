/*
 * Tests splitting a bar with the splice server. It covers the part spans and their links, where
 * the splice position puts a lap, how the parts of a split are matched to the original bar's ends,
 * and that a bad request leaves the model as it was. All spans follow from the bar from x=0 to 10
 * and the 1.0 lap length.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RebarSplice.Utils;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class SpliceRebarTests
    {
        [Fact]
        public void SpliceRebar_SplitsTheBarIntoLappedBarsInChainOrder()
        {
            using var model = new RevitModel();
            Rebar bar = model.NewBar(0, 10);

            // Laps at x=3 and 7 with MiddleOfGap give three parts, each lap running 0.5 to either
            // side of its x.
            IList<ElementId> ids = model.Splice(bar, 3, 7);

            Assert.Equal(3, ids.Count);
            Assert.Equal(new[] { 0, 3.5 }, RevitModel.Span(model.Bar(ids[0])));
            Assert.Equal(new[] { 2.5, 7.5 }, RevitModel.Span(model.Bar(ids[1])));
            Assert.Equal(new[] { 6.5, 10.0 }, RevitModel.Span(model.Bar(ids[2])));
            // Each lap links part i at end 1 to part i+1 at end 0, and the back link on part i+1's
            // end 0 points to part i.
            for (int index = 0; index < 2; index++)
            {
                Autodesk.Revit.DB.Structure.RebarSplice splice = model.Bar(ids[index]).GetRebarSplice(1);
                Assert.Equal(ids[index + 1], splice.ConnectedRebarId);
                Assert.Equal(0, splice.ConnectedRebarEnd);
                Assert.Equal(ids[index], model.Bar(ids[index + 1]).GetRebarSplice(0).ConnectedRebarId);
            }
            // The original bar is deleted once it has been split.
            Assert.Null(model.Document.GetElement(bar.Id));
        }

        [Theory]
        [InlineData(RebarSplicePosition.MiddleOfGap, 3.5, 2.5)]
        [InlineData(RebarSplicePosition.BeginOfGap, 4.0, 3.0)]
        [InlineData(RebarSplicePosition.EndOfGap, 3.0, 2.0)]
        public void SpliceRebar_PlacesTheLapAsTheSplicePositionSaysAndTheSecondBarsStartOnItsConstraintPlane(RebarSplicePosition position,
            double firstEnd, double secondStart)
        {
            using var model = new RevitModel();

            IList<ElementId> ids = model.Splice(model.NewBar(0, 10), model.SpliceType.Id, position, 3);

            Assert.Equal(new[] { 0, firstEnd }, RevitModel.Span(model.Bar(ids[0])));
            Assert.Equal(new[] { secondStart, 10 }, RevitModel.Span(model.Bar(ids[1])));
            var plane = (Plane)RevitModel.Constraint(model.Bar(ids[1]), RebarHandleType.StartOfBar).GetSurfaceForConstraintToSurface();
            // The second part's start point must lie on the plane its start handle is constrained
            // to, to nine decimal places.
            Assert.Equal(0, (new XYZ(secondStart, 0, 0) - plane.Origin).DotProduct(plane.Normal), 9);
        }

        [Fact]
        public void ComputeBarAndSpliceInfo_FindsWhichPartIsAtTheStartWhenThePartsComeReversed()
        {
            using var model = new RevitModel();
            Rebar original = model.NewBar(0, 10);
            Rebar startPart = model.NewBar(0, 3.5);
            Rebar endPart = model.NewBar(2.5, 10);

            // The parts are passed end part first, yet the info must map the part starting at x=0
            // to end 0 and the part ending at x=10 to end 1, and must pass ValidateValues.
            BarAndSpliceInfo? info = SpliceUtils.computeBarAndSpliceInfo(original, model.SpliceType.Id, endPart, startPart);

            Assert.True(info.HasValue && info.Value.ValidateValues());
            Assert.Equal(startPart.Id, info.Value.m_barAtStart);
            Assert.Equal(0, info.Value.m_barEndAtStart);
            Assert.Equal(endPart.Id, info.Value.m_barAtEnd);
            Assert.Equal(1, info.Value.m_barEndAtEnd);
        }

        [Fact]
        public void SpliceRebar_ReturnsNothingAndKeepsTheModelForAGeometryOffTheBarOrAnIdThatIsNotABar()
        {
            using var model = new RevitModel();
            Rebar bar = model.NewBar(0, 10);
            string before = model.Snapshot();

            // A lap at x=12 lies off the bar from 0 to 10, so nothing is split.
            Assert.Empty(model.Splice(bar, 12));
            // Passing the bar type's id, which is not a bar, also gives an empty list.
            Assert.Empty(model.Server.SpliceRebar(model.Document, model.BarType.Id,
                new RebarSpliceOptions(model.Document, model.SpliceType.Id, RebarSplicePosition.MiddleOfGap),
                new List<RebarSpliceGeometry> { new RebarSpliceGeometry(new XYZ(3, 0, 0), XYZ.BasisX) }));

            Assert.Equal(before, model.Snapshot());
            // The same Rebar object still answers for the original id, so the bar was not
            // replaced.
            Assert.Same(bar, model.Document.GetElement(bar.Id));
        }
    }
}
