/*
 * Tests the server's TransformLapPosition on the second lap of a chain split at 3 and 7, whose
 * bars run from 2.5 to 7.5 and from 6.5 to 10. Each theory passes the pair in both orders, as bar
 * and end, so the result must not depend on which bar comes first. A translation must move only
 * the later bar's start. A rotation must re-constrain that start to a turned plane and leave the
 * earlier bar as it was.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class TransformLapPositionTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TransformLapPosition_ATranslationMovesTheEndNotConstrainedToTheOtherBarWithTheLap(bool swapped)
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), 3, 7);
            Transform translation = Transform.CreateTranslation(new XYZ(0.5, 0, 0));

            bool moved = false;
            model.InTransaction(() => moved = swapped
                ? model.Server.TransformLapPosition(model.Document, chain[2], 0, chain[1], 1, translation)
                : model.Server.TransformLapPosition(model.Document, chain[1], 1, chain[2], 0, translation));

            Assert.True(moved);
            // The middle bar, whose end 1 is constrained to the last bar, keeps its span from 2.5
            // to 7.5, while the 0.5 translation moves the last bar's start from 6.5 to 7.0.
            Assert.Equal(new[] { 2.5, 7.5 }, RevitModel.Span(model.Bar(chain[1])));
            Assert.Equal(new[] { 7.0, 10.0 }, RevitModel.Span(model.Bar(chain[2])));
        }

        [Theory]
        [InlineData(false, RebarSplicePosition.MiddleOfGap, 6.5)]
        [InlineData(true, RebarSplicePosition.MiddleOfGap, 6.5)]
        [InlineData(false, RebarSplicePosition.EndOfGap, 6.0)]
        public void TransformLapPosition_ARotationConstrainsTheEndNotConstrainedToTheOtherBarToTheRotatedSplicePlane(bool swapped,
            RebarSplicePosition position, double planeX)
        {
            using var model = new RevitModel();
            IList<ElementId> chain = model.Splice(model.NewBar(0, 10), model.SpliceType.Id, position, 3, 7);
            double[] spliceBarSpan = RevitModel.Span(model.Bar(chain[1]));
            // A quarter turn about Z through (7, 0, 0) turns the splice plane's normal from X to
            // Y.
            Transform rotation = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, new XYZ(7, 0, 0));

            bool moved = swapped
                ? model.Server.TransformLapPosition(model.Document, chain[2], 0, chain[1], 1, rotation)
                : model.Server.TransformLapPosition(model.Document, chain[1], 1, chain[2], 0, rotation);

            Assert.True(moved);
            RebarConstraint endConstraint = RevitModel.Constraint(model.Bar(chain[2]), RebarHandleType.StartOfBar);
            var plane = (Plane)endConstraint.GetSurfaceForConstraintToSurface();
            Assert.True(plane.Normal.IsAlmostEqualTo(XYZ.BasisY));
            // The plane's origin stays at the last bar's start x: 6.5 for MiddleOfGap, and 6.0 for
            // EndOfGap, whose lap ends at 7.
            Assert.True(plane.Origin.IsAlmostEqualTo(new XYZ(planeX, 0, 0)));
            // The middle bar's end must stay constrained to the last bar, and its span must not
            // change.
            Assert.Equal(chain[2], RevitModel.Constraint(model.Bar(chain[1]), RebarHandleType.EndOfBar).GetTargetElement().Id);
            Assert.Equal(spliceBarSpan, RevitModel.Span(model.Bar(chain[1])));
        }
    }
}
