// Part of the stand-in for Autodesk Revit's API (Revit does not run here): the application an add-in starts in.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Public here only; in Revit an add-in gets this object from Revit and cannot construct
        /// one.
        /// </summary>
        public ControlledApplication(AddInId activeAddInId)
        {
            ActiveAddInId = activeAddInId;
        }

        public AddInId ActiveAddInId { get; }
    }
}
