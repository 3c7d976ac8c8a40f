// Part of the stand-in for Autodesk Revit's API (Revit does not run here): the enumerations of Autodesk.Revit.DB.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter
    {
        REBAR_ELEM_LAYOUT_RULE = -1017011,
        REBAR_SPLICE_SHIFT_OPTION = -1180412,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_RebarSplice,
    }

    public enum ChangePriority
    {
        Rebar,
    }

    public enum ExternalDBApplicationResult
    {
        Failed,
        Succeeded,
    }
}
