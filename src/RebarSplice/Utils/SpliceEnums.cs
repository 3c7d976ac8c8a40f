using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RebarSplice.Updaters;
using ReinforcementUtilities;
using System.Linq;

namespace RebarSplice.Utils
{
    /// <summary>
    /// The local position of the end connection.
    /// </summary>
    enum SplitEndConnection
    {
        /// <summary>
        /// getSplitEndConnection returns this when either bar is null or no end of one bar is
        /// spliced to the other in both directions. getBarEndsForUnify then falls back to the
        /// closest pair of end points.
        /// </summary>
        InvalidConnection = 0,

        /// <summary>
        /// Connection to start parameter start parameter.
        /// </summary>
        StartStart = 1,

        /// <summary>
        /// Connection from start parameter to end parameter.
        /// </summary>
        StartEnd = 2,

        /// <summary>
        /// Connection from end parameter to start parameter.
        /// </summary>
        EndStart = 3,

        /// <summary>
        /// Connection from end parameter to end parameter.
        /// </summary>
        EndEnd = 4,
    }

    /// <summary>
    /// Move up/down condition relative to splice direction for all bars
    /// </summary>
    enum BarAlternatingCondition
    {
        /// <summary>
        /// Move up direction of the bar plane
        /// </summary>
        BarPlaneMovesUp,

        /// <summary>
        /// Move down direction of the bar plane
        /// </summary>
        BarPlaneMovesDown,

        /// <summary>
        /// Move up direction of Out of plane offset 45mm
        /// </summary>
        OOPEMovesUp,

        /// <summary>
        /// Move down direction of Out of plane offset 45mm
        /// </summary>
        OOPEMovesDown,

        /// <summary>
        /// Move up the bar plane and OOPE
        /// </summary>
        BothPlanesMoveUp,

        /// <summary>
        /// Move down the bar plane and OOPE
        /// </summary>
        BothPlanesMoveDown
    }
}
