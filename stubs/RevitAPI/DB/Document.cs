// Part of the stand-in for Autodesk Revit's API (Revit does not run here): the document, its elements and transactions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds the elements of a model. Regenerate does nothing: the stand-in stores constraints, it never solves them.
    /// </summary>
    public class Document
    {
        private readonly SortedDictionary<long, Element> m_elements = new SortedDictionary<long, Element>();
        private readonly List<Tuple<ElementId, ElementId>> m_changes = new List<Tuple<ElementId, ElementId>>();
        private long m_nextId = 1;

        internal long NextId => m_nextId;

        internal IEnumerable<Element> Elements => m_elements.Values.ToList();

        public Element GetElement(ElementId id)
        {
            return id != null && m_elements.TryGetValue(id.Value, out Element element) ? element : null;
        }

        public void Delete(ElementId id)
        {
            m_elements.Remove(id.Value);
        }

        public void Regenerate()
        {
        }

        internal ElementId AddElement(Element element)
        {
            var id = new ElementId(m_nextId++);
            m_elements[id.Value] = element;
            return id;
        }

        internal void DeleteElementsFrom(long firstId)
        {
            foreach (long id in m_elements.Keys.Where(id => id >= firstId).ToList())
            {
                m_elements.Remove(id);
            }
        }

        /// <summary>
        /// Records that a parameter of an element changed, for the updaters that a transaction's commit runs.
        /// </summary>
        internal void RecordChange(ElementId elementId, BuiltInParameter parameter)
        {
            m_changes.Add(Tuple.Create(elementId, new ElementId(parameter)));
        }

        internal IList<Tuple<ElementId, ElementId>> TakeChanges()
        {
            var changes = m_changes.ToList();
            m_changes.Clear();
            return changes;
        }
    }

    public class Element
    {
        private ElementId m_typeId = ElementId.InvalidElementId;

        internal Element(Document document)
        {
            Document = document;
            Id = document.AddElement(this);
        }

        public ElementId Id { get; }

        public Document Document { get; }

        internal virtual BuiltInCategory Category => BuiltInCategory.INVALID;

        public ElementId GetTypeId()
        {
            return m_typeId;
        }

        public void ChangeTypeId(ElementId typeId)
        {
            m_typeId = typeId;
        }

        public static ChangeType GetChangeTypeParameter(ElementId parameterId)
        {
            return new ChangeType(parameterId);
        }
    }

    /// <summary>
    /// A sub-transaction: a roll-back (or a dispose without commit) deletes the elements created since its start.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document m_document;
        private long m_firstNewId = -1;

        public SubTransaction(Document document)
        {
            m_document = document;
        }

        public void Start()
        {
            m_firstNewId = m_document.NextId;
        }

        public void Commit()
        {
            m_firstNewId = -1;
        }

        public void RollBack()
        {
            if (m_firstNewId >= 0)
            {
                m_document.DeleteElementsFrom(m_firstNewId);
            }
            m_firstNewId = -1;
        }

        public void Dispose()
        {
            RollBack();
        }
    }

    /// <summary>
    /// Host side: a transaction whose commit plays Revit's updater framework for the parameters changed since its start.
    /// </summary>
    public class Transaction
    {
        private readonly Document m_document;

        public Transaction(Document document, string name)
        {
            m_document = document;
        }

        public void Start()
        {
            m_document.TakeChanges();
        }

        public void Commit()
        {
            UpdaterRegistry.ExecuteUpdaters(m_document, m_document.TakeChanges());
            m_document.TakeChanges();
        }
    }
}
