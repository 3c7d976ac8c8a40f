using System.Collections.Generic;
using System.Linq;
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

            IList<ElementId> ids = model.Splice(bar, 3, 7);

            Assert.Equal(3, ids.Count);
            Assert.Equal(new[] { 0, 3.5 }, RevitModel.Span(model.Bar(ids[0])));
            Assert.Equal(new[] { 2.5, 7.5 }, RevitModel.Span(model.Bar(ids[1])));
            Assert.Equal(new[] { 6.5, 10.0 }, RevitModel.Span(model.Bar(ids[2])));
            for (int index = 0; index < 2; index++)
            {
                Autodesk.Revit.DB.Structure.RebarSplice splice = model.Bar(ids[index]).GetRebarSplice(1);
                Assert.Equal(ids[index + 1], splice.ConnectedRebarId);
                Assert.Equal(0, splice.ConnectedRebarEnd);
                Assert.Equal(ids[index], model.Bar(ids[index + 1]).GetRebarSplice(0).ConnectedRebarId);
            }
            Assert.Null(model.Document.GetElement(bar.Id));
        }

        [Theory]
        [InlineData(RebarSplicePosition.MiddleOfGap, 3.5, 2.5)]
        [InlineData(RebarSplicePosition.BeginOfGap, 3.0, 2.0)]
        [InlineData(RebarSplicePosition.EndOfGap, 4.0, 3.0)]
        public void ComputeSplitCurves_PlacesTheLapAsTheSplicePositionSays(RebarSplicePosition position, double firstEnd, double secondStart)
        {
            using var model = new RevitModel();
            Rebar bar = model.NewBar(0, 10);

            bool split = SpliceUtils.ComputeSplitCurves(bar, new RebarSpliceOptions(model.Document, model.SpliceType.Id, position),
                new XYZ(3, 0, 0), out IList<Curve> first, out IList<Curve> second);

            Assert.True(split);
            Assert.Equal(new[] { 0, firstEnd }, new[] { first[0].GetEndPoint(0).X, first.Last().GetEndPoint(1).X });
            Assert.Equal(new[] { secondStart, 10 }, new[] { second[0].GetEndPoint(0).X, second.Last().GetEndPoint(1).X });
        }

        [Fact]
        public void ComputeBarAndSpliceInfo_FindsWhichPartIsAtTheStartWhenThePartsComeReversed()
        {
            using var model = new RevitModel();
            Rebar original = model.NewBar(0, 10);
            Rebar startPart = model.NewBar(0, 3.5);
            Rebar endPart = model.NewBar(2.5, 10);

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

            Assert.Empty(model.Splice(bar, 12));
            Assert.Empty(model.Server.SpliceRebar(model.Document, model.BarType.Id,
                new RebarSpliceOptions(model.Document, model.SpliceType.Id, RebarSplicePosition.MiddleOfGap),
                new List<RebarSpliceGeometry> { new RebarSpliceGeometry(new XYZ(3, 0, 0), XYZ.BasisX) }));

            Assert.Equal(before, model.Snapshot());
            Assert.Same(bar, model.Document.GetElement(bar.Id));
        }
    }
}
