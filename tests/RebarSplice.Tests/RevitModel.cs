/*
 * Acts as the Revit host for the tests. It starts the add-in on a fixed add-in id, fetches the
 * splice server registered with the splice external service, and builds a document with one splice
 * type, one bar type and one shape. Tests create bars with NewBar, split them with Splice, read
 * them back by id with Bar, and compare Snapshot strings before and after an action to prove the
 * model was left alone. The model's own edits go through InTransaction, whose Commit is where the
 * updaters run. Disposing calls OnShutdown on the same application object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace RebarSplice.Tests
{
    /// <summary>
    /// Tests that start the add-in share Revit's static registries, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Revit")]
    public class RevitCollection
    {
    }

    /// <summary>
    /// Plays Revit's part: starts the add-in, takes the server it registered and builds a model with a bar type (diameter 0.05,
    /// lap length 1.0), a NoShiftBars splice type and a one-segment shape. Disposing it shuts the add-in down.
    /// </summary>
    internal sealed class RevitModel : IDisposable
    {
        public const double Diameter = 0.05;

        /// <summary>
        /// This application carries the add-in id that OnStartup sees as the active add-in, and the
        /// same object is passed to OnShutdown.
        /// </summary>
        private readonly ControlledApplication m_application = new ControlledApplication(new AddInId(new Guid("0F6A3C52-2B1E-4E57-9C4B-7D1E9A0B5C31")));
        private readonly RebarSplice m_addIn = new RebarSplice();
        private RebarShape m_shape;

        public RevitModel()
        {
            m_addIn.OnStartup(m_application);
            ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.RebarSpliceService);
            // The server is looked up by its own server id in the built-in rebar splice service
            // and cast, so a server of another kind would throw InvalidCastException here.
            Server = (IRebarSpliceServer)service.GetServer(new Guid("58D030C8-9A9C-4B9C-BF24-BCFC31383ED7"));
            InTransaction(() =>
            {
                SpliceType = RebarSpliceType.Create(Document, RebarSpliceShiftOption.NoShiftBars, 0);
                BarType = RebarBarType.Create(Document);
                BarType.BarModelDiameter = Diameter;
                // Lap length is stored on the bar type per splice type; with 1.0, a MiddleOfGap
                // lap at x runs from x-0.5 to x+0.5.
                BarType.SetLapLength(SpliceType.Id, 1.0);
                m_shape = RebarShape.Create(Document, new RebarShapeDefinitionBySegments(1), RebarStyle.Standard);
            });
        }

        public IRebarSpliceServer Server { get; }

        public Document Document { get; } = new Document();

        public RebarSpliceType SpliceType { get; private set; }

        public RebarBarType BarType { get; private set; }

        /// <summary>
        /// A straight bar with normal (0, 1, 0), laid out as 5 bars over 2.0.
        /// </summary>
        public Rebar NewBar(double startX, double endX)
        {
            Rebar bar = null;
            InTransaction(() =>
            {
                // The bar has a null host, and its single line runs along X, so Span can read x
                // values directly.
                bar = Rebar.CreateFromCurvesAndShape(Document, m_shape, BarType, null, XYZ.BasisY,
                    new List<Curve> { Line.CreateBound(new XYZ(startX, 0, 0), new XYZ(endX, 0, 0)) });
                bar.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(5, 2.0, true, true, true);
            });
            return bar;
        }

        /// <summary>
        /// Splices the bar through the server with laps at the given x, normal (1, 0, 0).
        /// </summary>
        public IList<ElementId> Splice(Rebar bar, ElementId spliceTypeId, RebarSplicePosition position, params double[] lapsX)
        {
            IList<ElementId> ids = null;
            // The server runs inside a transaction and returns the ids of the new parts in chain
            // order, or an empty list when nothing was split.
            InTransaction(() => ids = Server.SpliceRebar(Document, bar.Id,
                new RebarSpliceOptions(Document, spliceTypeId, position),
                lapsX.Select(x => new RebarSpliceGeometry(new XYZ(x, 0, 0), XYZ.BasisX)).ToList()));
            return ids;
        }

        public IList<ElementId> Splice(Rebar bar, params double[] lapsX)
        {
            // Uses the model's NoShiftBars type and MiddleOfGap, which gives lap spans such as 2.5
            // to 3.5 around x=3.
            return Splice(bar, SpliceType.Id, RebarSplicePosition.MiddleOfGap, lapsX);
        }

        /// <summary>
        /// A new splice type that shifts bars, with the same lap length as the first.
        /// </summary>
        public RebarSpliceType NewShiftingSpliceType()
        {
            RebarSpliceType shiftingType = null;
            InTransaction(() => shiftingType = RebarSpliceType.Create(Document, RebarSpliceShiftOption.ShiftBars, 0));
            BarType.SetLapLength(shiftingType.Id, 1.0);
            return shiftingType;
        }

        public Rebar Bar(ElementId id)
        {
            // Gives null for a deleted element or one that is not a Rebar, which the deletion
            // asserts depend on.
            return Document.GetElement(id) as Rebar;
        }

        public void InTransaction(Action action)
        {
            // Commit is where Revit runs registered updaters, which the updater tests rely on.
            var transaction = new Transaction(Document, "Test");
            transaction.Start();
            action();
            transaction.Commit();
        }

        public void Dispose()
        {
            m_addIn.OnShutdown(m_application);
        }

        public static double[] Span(Rebar bar)
        {
            // Takes the x of the first curve's start and of the last curve's end; a part from 0 to
            // 3.5 gives {0, 3.5}, and a bar drawn backwards gives the larger value first.
            IList<Curve> curves = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            return new[] { curves[0].GetEndPoint(0).X, curves[curves.Count - 1].GetEndPoint(1).X };
        }

        public static RebarConstrainedHandle Handle(Rebar bar, RebarHandleType handleType)
        {
            // First throws InvalidOperationException when the bar has no handle of that type.
            return bar.GetRebarConstraintsManager().GetAllHandles().First(h => h.GetHandleType() == handleType);
        }

        public static RebarConstraint Constraint(Rebar bar, RebarHandleType handleType)
        {
            // Can be null when nothing constrains the handle, as one UpdateShiftedBarInSplice test
            // expects.
            return bar.GetRebarConstraintsManager().GetCurrentConstraintOnHandle(Handle(bar, handleType));
        }

        public static void MoveHandle(Rebar bar, RebarHandleType handleType, XYZ vector)
        {
            Handle(bar, handleType).Move(vector);
        }

        /// <summary>
        /// Every bar's curves, layout, splices and constraints, to see whether anything changed.
        /// </summary>
        public string Snapshot()
        {
            var lines = new List<string>();
            // Bars are listed in collector order, so two snapshots are equal only when the same
            // bars come in the same order.
            FilteredElementIterator iterator = new FilteredElementCollector(Document).OfClass(typeof(Rebar)).GetElementIterator();
            for (; !iterator.IsDone(); iterator.MoveNext())
            {
                var bar = (Rebar)iterator.Current;
                // Each bar line holds the id, the start of its first curve, the layout rule and
                // the array length, so a moved plane or a changed layout changes the text.
                lines.Add($"{bar.Id} {bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(0)} " +
                    $"{bar.LayoutRule} {bar.GetShapeDrivenAccessor().ArrayLength}");
                // Splice ends 0 and 1 are read, with nulls dropped, recording the connected bar id
                // and the parallel-to-path flag.
                lines.AddRange(new[] { 0, 1 }.Select(bar.GetRebarSplice).Where(s => s != null)
                    .Select(s => $" splice {s.ConnectedRebarId} {s.SpliceDirParallelToDistribPath}"));
                RebarConstraintsManager manager = bar.GetRebarConstraintsManager();
                // Only constraints to another rebar are kept, each with its target, type,
                // clear-spacing flag, distance and direction.
                lines.AddRange(manager.GetAllHandles().Select(h => manager.GetCurrentConstraintOnHandle(h)).Where(c => c != null && c.IsToOtherRebar())
                    .Select(c => $" {c.GetTargetElement().Id} {c.GetTargetRebarConstraintType()} {c.IsUsingClearBarSpacing()} " +
                        $"{c.GetDistanceToTargetRebar()} {c.GetDirectionFromTargetToConstrainedHandle(true)}"));
            }
            return string.Join("\n", lines);
        }
    }
}
