// Plays Revit's part for the RebarSplice add-in: starts it, builds a small model, calls the splice server it registered,
// commits the changes that fire its updaters, prints what comes back and shuts the add-in down.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;

// Drives the RebarSplice add-in through one run against a single straight bar set. After OnStartup
// it fetches the first server registered for the rebar splice service, splits the bar with
// SpliceRebar, joins two pieces with UnifyRebars, moves and turns their shared lap with
// TransformLapPosition, and calls UpdateShiftedBarInSplice. It then changes the splice type's
// shift option and the bars' plane and layout, so the commits hand those changes to the add-in's
// updaters. The list chain carries the current bar ids from stage to stage, and PrintBars shows
// their curves, splices and constraints after each stage. OnShutdown runs last.
var application = new ControlledApplication(new AddInId(new Guid("0F6A3C52-2B1E-4E57-9C4B-7D1E9A0B5C31")));
var addIn = new RebarSplice.RebarSplice();
Console.WriteLine($"OnStartup: {addIn.OnStartup(application)}");

ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.RebarSpliceService);
// Takes the first id the service lists and casts it to IRebarSpliceServer, so the run needs
// OnStartup to have registered at least one server there.
var server = (IRebarSpliceServer)service.GetServer(service.GetRegisteredServerIds()[0]);
Console.WriteLine($"Server {server.GetServerId()}: {server.GetName()} - {server.GetDescription()} (vendor {server.GetVendorId()})");

// The model: a bar type, a splice type, a one-segment shape and a straight bar laid out as 5 bars over 2.0.
var document = new Document();
// This one transaction is started and committed once per stage below, so each commit carries only
// that stage's changes to the add-in's updaters.
var transaction = new Transaction(document, "Model");
transaction.Start();
// Starts as NoShiftBars, so the later switch to ShiftBars is a real change of this type for the
// shift updater to see.
RebarSpliceType spliceType = RebarSpliceType.Create(document, RebarSpliceShiftOption.NoShiftBars, 0);
RebarBarType barType = RebarBarType.Create(document);
barType.BarModelDiameter = 0.05;
// Lap length 1.0 is stored on the bar type for this splice type before any splice is made.
barType.SetLapLength(spliceType.Id, 1.0);
RebarShape shape = RebarShape.Create(document, new RebarShapeDefinitionBySegments(1), RebarStyle.Standard);
Rebar bar = Rebar.CreateFromCurvesAndShape(document, shape, barType, null, XYZ.BasisY,
    new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)) });
// Five positions over an array length of 2.0, with first and last bars included, give a spacing of
// 2.0 / 4 = 0.5, laid out on the normal side, which is +Y for the BasisY normal.
bar.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(5, 2.0, true, true, true);
transaction.Commit();

// SpliceRebar: laps at x = 3 and x = 7.
transaction.Start();
// Two splice points along the 0-to-10 bar; later lines read chain[0], chain[1] and chain[2], so
// they expect three ids back, in order along the bar.
IList<ElementId> chain = server.SpliceRebar(document, bar.Id, new RebarSpliceOptions(document, spliceType.Id, RebarSplicePosition.MiddleOfGap),
    new List<RebarSpliceGeometry> { new RebarSpliceGeometry(new XYZ(3, 0, 0), XYZ.BasisX), new RebarSpliceGeometry(new XYZ(7, 0, 0), XYZ.BasisX) });
transaction.Commit();
Console.WriteLine($"\nSpliceRebar returned {chain.Count} bars; original bar {bar.Id} still in the document: {document.GetElement(bar.Id) != null}");
PrintBars(chain);
var missOptions = new RebarSpliceOptions(document, spliceType.Id, RebarSplicePosition.MiddleOfGap);
// Probes outside a transaction: x = 12 lies past the bar's end at x = 10, and the next line passes
// the bar type's id, which names no rebar; the printed counts show how the server answers such
// calls.
Console.WriteLine($"SpliceRebar at x = 12 returned {server.SpliceRebar(document, chain[2], missOptions, new List<RebarSpliceGeometry> { new RebarSpliceGeometry(new XYZ(12, 0, 0), XYZ.BasisX) }).Count} bars");
Console.WriteLine($"SpliceRebar of the bar type's id returned {server.SpliceRebar(document, barType.Id, missOptions, new List<RebarSpliceGeometry> { new RebarSpliceGeometry(new XYZ(3, 0, 0), XYZ.BasisX) }).Count} bars");

// UnifyRebars: the first two bars.
transaction.Start();
ElementId unified = server.UnifyRebars(document, chain[0], chain[1]);
transaction.Commit();
Console.WriteLine($"\nUnifyRebars({chain[0]}, {chain[1]}) returned {unified}; old bars gone: {document.GetElement(chain[0]) == null && document.GetElement(chain[1]) == null}");
// Like the probes above, this passes an id that names no rebar, outside any transaction.
Console.WriteLine($"UnifyRebars of the bar type's id returned {server.UnifyRebars(document, barType.Id, chain[2])}");
// The unified bar stands in for the first two, so from here chain[0] is the unified bar and
// chain[1] the last piece, whose end 0 meets its end 1.
chain = new List<ElementId> { unified, chain[2] };
PrintBars(chain);

// TransformLapPosition: the lap between the unified bar (end 1) and the last bar (end 0), moved then rotated.
transaction.Start();
// Moves the lap joining chain[0] end 1 to chain[1] end 0 by 0.5 along the bar's X axis.
bool moved = server.TransformLapPosition(document, chain[0], 1, chain[1], 0, Transform.CreateTranslation(new XYZ(0.5, 0, 0)));
transaction.Commit();
Console.WriteLine($"\nTransformLapPosition by (0.5, 0, 0): {moved}");
PrintBars(chain);
// Read after the move, so the rotation below pivots on the lap's current origin; it expects end 1
// of chain[0] to still carry a splice.
XYZ lapMiddle = ((Rebar)document.GetElement(chain[0])).GetRebarSplice(1).GetRebarSpliceGeometry().SpliceOrigin;
transaction.Start();
// A quarter turn about Z through that origin turns the bar's X direction onto Y, taking the lap
// off the bars' line; the print shows how the server answers.
moved = server.TransformLapPosition(document, chain[0], 1, chain[1], 0, Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, lapMiddle));
transaction.Commit();
Console.WriteLine($"\nTransformLapPosition by 90 degrees about Z through {lapMiddle}: {moved}");
PrintBars(chain);

// UpdateShiftedBarInSplice: the splice type is still NoShiftBars; the bars before it are printed above.
transaction.Start();
server.UpdateShiftedBarInSplice(document, chain[0], 1);
transaction.Commit();
Console.WriteLine("\nAfter UpdateShiftedBarInSplice:");
PrintBars(chain);

// The shift updater: the splice type's shift option changes to ShiftBars.
transaction.Start();
RebarSpliceTypeUtils.SetShiftOption(document, spliceType.Id, RebarSpliceShiftOption.ShiftBars);
transaction.Commit();
Console.WriteLine("\nAfter the commit of the shift option change to ShiftBars, which hands the splice type to the shift updater:");
PrintBars(chain);

// The layout updater: the last bar's plane is dragged one bar diameter along the path, then both bars get a new layout.
var first = (Rebar)document.GetElement(chain[0]);
var second = (Rebar)document.GetElement(chain[1]);
transaction.Start();
// First throws if the bar has no RebarPlane handle; the move is one bar diameter, 0.05, along the
// second bar's distribution path.
second.GetRebarConstraintsManager().GetAllHandles().First(h => h.GetHandleType() == RebarHandleType.RebarPlane)
    .Move(second.GetShapeDrivenAccessor().GetDistributionPath().Direction * barType.BarModelDiameter);
// Four positions over 1.5 keep the first layout's 0.5 spacing (1.5 / 3) while dropping one bar.
first.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
second.GetShapeDrivenAccessor().SetLayoutAsFixedNumber(4, 1.5, true, true, true);
// Printed while the transaction is still open, so set against the next print it isolates what the
// layout updater did at commit.
Console.WriteLine("\nBefore the layout change is committed:");
PrintBars(chain);
transaction.Commit();
Console.WriteLine("After the commit, which hands both bars to the layout updater:");
PrintBars(chain);

// Runs after the last commit, so the add-in's updaters have already fired.
Console.WriteLine($"\nOnShutdown: {addIn.OnShutdown(application)}");

// Reads each id from the top-level document; each must still name a Rebar, since the cast and
// every call after it assume one.
void PrintBars(IList<ElementId> ids)
{
    foreach (ElementId id in ids)
    {
        var rebar = (Rebar)document.GetElement(id);
        // The centerline of bar position 0 only, with hooks and bend radii suppressed and no
        // self-intersection adjustment, written as start -> end pairs.
        Console.WriteLine($"  bar {id}: {string.Join(" ", rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0).Select(c => $"{c.GetEndPoint(0)} -> {c.GetEndPoint(1)}"))}, array length {rebar.GetShapeDrivenAccessor().ArrayLength}");
        for (int end = 0; end < 2; end++)
        {
            Autodesk.Revit.DB.Structure.RebarSplice splice = rebar.GetRebarSplice(end);
            Console.WriteLine($"    end {end}: {(splice == null ? "no splice" : $"spliced to bar {splice.ConnectedRebarId} end {splice.ConnectedRebarEnd}, parallel to path {splice.SpliceDirParallelToDistribPath}")}");
        }
        RebarConstraintsManager manager = rebar.GetRebarConstraintsManager();
        // Edge handles, one per shape segment, are left out; ends, plane and any out-of-plane
        // extent are printed.
        foreach (RebarConstrainedHandle handle in manager.GetAllHandles().Where(h => !h.IsEdgeHandle()))
        {
            Console.WriteLine($"    {handle.GetHandleType()}: {Describe(manager.GetCurrentConstraintOnHandle(handle))}");
        }
    }
}

// Turns a constraint into one line: none, a plane, or a bar target with its type, spacing mode,
// distance and side.
string Describe(RebarConstraint constraint)
{
    if (constraint == null)
    {
        return "no constraint";
    }
    if (constraint.IsToSurface())
    {
        // Surface targets are read as planes; the cast fails for any other surface.
        var plane = (Plane)constraint.GetSurfaceForConstraintToSurface();
        return $"to plane at {plane.Origin} normal {plane.Normal}";
    }
    // Every other constraint is read as one to another bar, through GetTargetElement and the
    // target-rebar getters.
    return $"to bar {constraint.GetTargetElement().Id} {constraint.GetTargetRebarConstraintType()}, clear bar spacing {constraint.IsUsingClearBarSpacing()}, " +
        $"distance {constraint.GetDistanceToTargetRebar()}, side {constraint.GetDirectionFromTargetToConstrainedHandle(true)}";
}
