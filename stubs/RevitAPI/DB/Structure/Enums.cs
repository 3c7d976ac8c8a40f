// Part of the stand-in for Autodesk Revit's API (Revit does not run here): the enumerations of the rebar model.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Only three of Revit's layout rules are declared here; Revit's enumeration also has
    /// MaximumSpacing and MinimumClearSpacing.
    /// </summary>
    public enum RebarLayoutRule
    {
        Single,
        FixedNumber,
        NumberWithSpacing,
    }

    public enum RebarStyle
    {
        Standard,
        StirrupTie,
    }

    public enum StirrupTieAttachmentType
    {
        InteriorFace,
        ExteriorFace,
    }

    public enum RebarTerminationOrientation
    {
        Left,
        Right,
    }

    public enum MultiplanarOption
    {
        IncludeOnlyPlanarCurves,
        IncludeAllMultiplanarCurves,
    }

    public enum RebarHandleType
    {
        StartOfBar,
        EndOfBar,
        RebarPlane,
        OutOfPlaneExtent,
        Edge,
    }

    public enum TargetRebarConstraintType
    {
        StartOfBar,
        EndOfBar,
        RebarPlane,
        OutOfPlaneExtent,
        Edge,
    }

    public enum RebarSplicePosition
    {
        MiddleOfGap,
        BeginOfGap,
        EndOfGap,
        Staggered_Interior,
        Staggered_Outside,
    }

    public enum RebarSpliceShiftOption
    {
        ShiftBars,
        NoShiftBars,
    }

    public enum RebarSpliceError
    {
        None,
        SplicePlaneDoesNotCutBar,
    }
}
