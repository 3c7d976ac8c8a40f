// Part of the stand-in for Autodesk Revit's API (Revit does not run here): add-ins, updaters and their registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ControlledApplication application);

        ExternalDBApplicationResult OnShutdown(ControlledApplication application);
    }

    public class AddInId
    {
        public AddInId(Guid guid)
        {
            Guid = guid;
        }

        internal Guid Guid { get; }
    }

    public class UpdaterId
    {
        private readonly Guid m_addInGuid;
        private readonly Guid m_guid;

        public UpdaterId(AddInId addInId, Guid guid)
        {
            m_addInGuid = addInId.Guid;
            m_guid = guid;
        }

        public override bool Equals(object obj)
        {
            return obj is UpdaterId other && other.m_addInGuid == m_addInGuid && other.m_guid == m_guid;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_addInGuid, m_guid);
        }
    }

    public class ChangeType
    {
        internal ChangeType(ElementId parameterId)
        {
            ParameterId = parameterId;
        }

        internal ElementId ParameterId { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        string GetAdditionalInformation();

        ChangePriority GetChangePriority();

        UpdaterId GetUpdaterId();

        string GetUpdaterName();
    }

    public class UpdaterData
    {
        private readonly Document m_document;
        private readonly ICollection<ElementId> m_modifiedElementIds;

        internal UpdaterData(Document document, ICollection<ElementId> modifiedElementIds)
        {
            m_document = document;
            m_modifiedElementIds = modifiedElementIds;
        }

        public Document GetDocument()
        {
            return m_document;
        }

        public ICollection<ElementId> GetModifiedElementIds()
        {
            return m_modifiedElementIds;
        }
    }

    public static class UpdaterRegistry
    {
        private static readonly List<Tuple<IUpdater, List<Tuple<ElementFilter, ChangeType>>>> s_updaters =
            new List<Tuple<IUpdater, List<Tuple<ElementFilter, ChangeType>>>>();

        public static void RegisterUpdater(IUpdater updater)
        {
            // Registering an id that is already registered silently replaces the earlier updater
            // and drops its triggers, whereas Revit throws when the id is already registered.
            UnregisterUpdater(updater.GetUpdaterId());
            s_updaters.Add(Tuple.Create(updater, new List<Tuple<ElementFilter, ChangeType>>()));
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            s_updaters.First(u => u.Item1.GetUpdaterId().Equals(id)).Item2.Add(Tuple.Create(filter, change));
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            s_updaters.RemoveAll(u => u.Item1.GetUpdaterId().Equals(id));
        }

        public static bool IsUpdaterRegistered(UpdaterId id)
        {
            return s_updaters.Any(u => u.Item1.GetUpdaterId().Equals(id));
        }

        /// <summary>
        /// Hands each updater the changed elements that pass one of its triggers' filters and had its parameter changed.
        /// </summary>
        internal static void ExecuteUpdaters(Document document, IList<Tuple<ElementId, ElementId>> changes)
        {
            // Updaters run in registration order and GetChangePriority is never consulted, and
            // Execute is called once for each trigger that matches, so one updater can run several
            // times in a commit; Revit orders updaters by change priority and calls each one once
            // with all of its triggered elements.
            foreach (var updater in s_updaters.ToList())
            {
                foreach (var trigger in updater.Item2)
                {
                    List<ElementId> ids = changes.Where(c => c.Item2 == trigger.Item2.ParameterId).Select(c => c.Item1).Distinct()
                        .Where(id => document.GetElement(id) is Element element && trigger.Item1.PassesFilter(element)).ToList();
                    if (ids.Count > 0)
                    {
                        updater.Item1.Execute(new UpdaterData(document, ids));
                    }
                }
            }
        }
    }
}
