// Part of the stand-in for Autodesk Revit's API (Revit does not run here): element filters, collectors and copies.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;

        public ElementClassFilter(Type type)
        {
            m_type = type;
        }

        internal override bool PassesFilter(Element element)
        {
            return m_type.IsInstanceOfType(element);
        }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory m_category;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            m_category = category;
        }

        internal override bool PassesFilter(Element element)
        {
            return element.Category == m_category;
        }
    }

    public class FilteredElementCollector
    {
        private readonly Document m_document;
        private ElementFilter m_filter;

        public FilteredElementCollector(Document document)
        {
            m_document = document;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            m_filter = new ElementClassFilter(type);
            return this;
        }

        public FilteredElementIterator GetElementIterator()
        {
            // Without OfClass the filter stays null and every element passes; Revit throws when a
            // collector with no filter is iterated.
            return new FilteredElementIterator(m_document.Elements.Where(e => m_filter == null || m_filter.PassesFilter(e)).ToList());
        }
    }

    /// <summary>
    /// Iterates over the elements a collector found, starting at the first.
    /// </summary>
    public class FilteredElementIterator
    {
        private readonly IList<Element> m_elements;
        private int m_index;

        internal FilteredElementIterator(IList<Element> elements)
        {
            m_elements = elements;
        }

        public Element Current => m_elements[m_index];

        public bool IsDone()
        {
            return m_index >= m_elements.Count;
        }

        public bool MoveNext()
        {
            m_index++;
            return !IsDone();
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Copies a rebar, moved by the translation; returns the copy's id.
        /// </summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
        {
            var copies = new List<ElementId>();
            // Copies rebars only, giving an empty list for other elements; Revit's CopyElement
            // copies other kinds of element too.
            if (document.GetElement(elementId) is Rebar rebar)
            {
                copies.Add(rebar.Copy(translation).Id);
            }
            return copies;
        }
    }
}
