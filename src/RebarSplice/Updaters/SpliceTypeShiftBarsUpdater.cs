/*
 * Reacts to edits by passing each modified element id, together with the document, to
 * SpliceUtils.processBarShiftChangeInType as a splice type id. The other members return the id,
 * name and priority Revit asks for.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RebarSplice.Utils;
using ReinforcementUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RebarSplice.Updaters
{
    /// <summary>
    /// Updater that checks for changes to the bar shift of splice types and
    /// updates the affected splices
    /// </summary>
    class SpliceTypeShiftBarsUpdater : IUpdater
    {
        /// <summary>
        /// Static, so each construction overwrites it and GetUpdaterId returns the last value set.
        /// </summary>
        static UpdaterId m_updaterId;

        public SpliceTypeShiftBarsUpdater(AddInId id)
        {
            m_updaterId = new UpdaterId(id, new Guid("8FC22FD3-E031-4FC9-AA12-7D5C9248526B"));
        }

        public void Execute(UpdaterData data)
        {
            // Every modified id is passed on, because no element-type filtering happens here.
            List<ElementId> modifiedSpliceTypeIds = data.GetModifiedElementIds().ToList();
            modifiedSpliceTypeIds.ForEach(spliceTypeId =>
            {
                SpliceUtils.processBarShiftChangeInType(data.GetDocument(), spliceTypeId);
            });
        }

        public string GetAdditionalInformation()
        {
            return "";
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Rebar;
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        public string GetUpdaterName()
        {
            return "Shift Bars Updater";
        }
    }
}
