// Part of the stand-in for Autodesk Revit's API (Revit does not run here): bar types, shapes, splice types and termination data.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarBarType : Element
    {
        private readonly Dictionary<ElementId, double> m_lapLengths = new Dictionary<ElementId, double>();

        private RebarBarType(Document document)
            : base(document)
        {
        }

        public double BarModelDiameter { get; set; }

        public static RebarBarType Create(Document document)
        {
            return new RebarBarType(document);
        }

        public double GetLapLength(ElementId spliceTypeId)
        {
            return m_lapLengths.TryGetValue(spliceTypeId, out double length) ? length : 0;
        }

        public void SetLapLength(ElementId spliceTypeId, double length)
        {
            m_lapLengths[spliceTypeId] = length;
        }
    }

    public class RebarBendData
    {
        internal RebarBendData(double barModelDiameter)
        {
            BarModelDiameter = barModelDiameter;
        }

        public double BarModelDiameter { get; }
    }

    /// <summary>
    /// Host side: a splice type (category OST_RebarSplice) with its shift option and stagger length.
    /// </summary>
    public class RebarSpliceType : Element
    {
        private RebarSpliceType(Document document, RebarSpliceShiftOption shiftOption, double staggerLength)
            : base(document)
        {
            ShiftOption = shiftOption;
            StaggerLength = staggerLength;
        }

        internal override BuiltInCategory Category => BuiltInCategory.OST_RebarSplice;

        internal RebarSpliceShiftOption ShiftOption { get; set; }

        internal double StaggerLength { get; }

        public static RebarSpliceType Create(Document document, RebarSpliceShiftOption shiftOption, double staggerLength)
        {
            return new RebarSpliceType(document, shiftOption, staggerLength);
        }
    }

    public static class RebarSpliceTypeUtils
    {
        public static RebarSpliceShiftOption GetShiftOption(Document document, ElementId spliceTypeId)
        {
            return GetSpliceType(document, spliceTypeId).ShiftOption;
        }

        /// <summary>
        /// Host side: changes the shift option, a change of the shift parameter that the next commit hands to the updaters.
        /// </summary>
        public static void SetShiftOption(Document document, ElementId spliceTypeId, RebarSpliceShiftOption shiftOption)
        {
            GetSpliceType(document, spliceTypeId).ShiftOption = shiftOption;
            document.RecordChange(spliceTypeId, BuiltInParameter.REBAR_SPLICE_SHIFT_OPTION);
        }

        private static RebarSpliceType GetSpliceType(Document document, ElementId spliceTypeId)
        {
            return document.GetElement(spliceTypeId) as RebarSpliceType ??
                throw new ArgumentException("The id is not a rebar splice type.", nameof(spliceTypeId));
        }
    }

    public class RebarShapeDefinition
    {
        internal RebarShapeDefinition()
        {
        }
    }

    public class RebarShapeDefinitionBySegments : RebarShapeDefinition
    {
        public RebarShapeDefinitionBySegments(int numberOfSegments)
        {
            NumberOfSegments = numberOfSegments;
        }

        public int NumberOfSegments { get; }
    }

    public class RebarShapeMultiplanarDefinition
    {
        private RebarShapeMultiplanarDefinition()
        {
        }
    }

    public class RebarShapeTerminationsData
    {
        internal RebarShapeTerminationsData()
        {
        }

        /// <summary>
        /// Neither orientation is ever set, so every shape reports the enum's default here, where
        /// Revit gives the shape's own termination orientations.
        /// </summary>
        public RebarTerminationOrientation TerminationOrientationAtStart { get; }

        public RebarTerminationOrientation TerminationOrientationAtEnd { get; }
    }

    public class RebarShape : Element
    {
        private readonly RebarShapeDefinition m_definition;

        private RebarShape(Document document, RebarShapeDefinition definition, RebarStyle style)
            : base(document)
        {
            m_definition = definition;
            RebarStyle = style;
        }

        public RebarStyle RebarStyle { get; }

        /// <summary>
        /// Never set: each shape reports the enum's default attachment here, unlike Revit, where it
        /// comes from the shape.
        /// </summary>
        public StirrupTieAttachmentType StirrupTieAttachment { get; }

        public static RebarShape Create(Document document, RebarShapeDefinition definition, RebarStyle style)
        {
            return new RebarShape(document, definition, style);
        }

        public RebarShapeDefinition GetRebarShapeDefinition()
        {
            return m_definition;
        }

        public RebarShapeTerminationsData GetTerminationsData()
        {
            // Returns a new, empty data object whatever the shape, rather than one filled in from
            // the shape as Revit does.
            return new RebarShapeTerminationsData();
        }

        internal int NumberOfSegments => (m_definition as RebarShapeDefinitionBySegments)?.NumberOfSegments ?? 1;
    }

    /// <summary>
    /// The terminations that SetRebarShapeFromCurves gives a bar; what is not set is none.
    /// </summary>
    public class BarTerminationsData
    {
        public BarTerminationsData(Document document)
        {
        }

        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;

        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;

        public ElementId EndTreatmentTypeIdAtStart { get; set; } = ElementId.InvalidElementId;

        public ElementId EndTreatmentTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;

        public ElementId CrankTypeIdAtStart { get; set; } = ElementId.InvalidElementId;

        public ElementId CrankTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;

        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }

        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }

        public double TerminationRotationAngleAtStart { get; set; }

        public double TerminationRotationAngleAtEnd { get; set; }
    }

    public static class RebarHostData
    {
        /// <summary>
        /// The stand-in has no host geometry: no host has neighbours.
        /// </summary>
        public static ISet<ElementId> GetRebarHostDirectNeighbors(Element host)
        {
            return new HashSet<ElementId>();
        }
    }
}
