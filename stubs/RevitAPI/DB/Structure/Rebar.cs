// Part of the stand-in for Autodesk Revit's API (Revit does not run here): a shape-driven rebar set and its accessor.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// A shape-driven rebar: its curves, layout, terminations and splices are stored and handed back.
    /// </summary>
    public class Rebar : Element
    {
        private readonly ElementId m_shapeId;
        private readonly ElementId m_hostId;
        private readonly RebarShapeDrivenAccessor m_accessor;
        private readonly RebarConstraintsManager m_constraintsManager;
        private readonly RebarSplice[] m_splices = new RebarSplice[2];
        private readonly ElementId[] m_hookTypeIds = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        private readonly ElementId[] m_endTreatmentTypeIds = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        private readonly ElementId[] m_crankTypeIds = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        private readonly RebarTerminationOrientation[] m_terminationOrientations = new RebarTerminationOrientation[2];
        private readonly double[] m_terminationRotationAngles = new double[2];
        private readonly double[] m_staggerOffsets = new double[2];
        private readonly double[] m_crankRatios = new double[2];
        private readonly double[] m_crankOffsetLengths = new double[2];
        private readonly double[] m_crankLengths = new double[2];
        private readonly Dictionary<int, Transform> m_movedBarTransforms = new Dictionary<int, Transform>();
        private bool m_crankLengthOverrideEnabled;

        private Rebar(Document document, RebarShape shape, ElementId barTypeId, ElementId hostId, XYZ normal, IList<Curve> curves)
            : base(document)
        {
            m_shapeId = shape.Id;
            m_hostId = hostId;
            ChangeTypeId(barTypeId);
            LayoutRule = RebarLayoutRule.Single;
            NumberOfBarPositions = 1;
            m_accessor = new RebarShapeDrivenAccessor(this, curves, normal);
            m_constraintsManager = new RebarConstraintsManager(this, shape.NumberOfSegments);
        }

        public RebarLayoutRule LayoutRule { get; internal set; }

        public int NumberOfBarPositions { get; internal set; }

        /// <summary>
        /// Host side: a single bar along the curves.
        /// </summary>
        public static Rebar CreateFromCurvesAndShape(Document document, RebarShape shape, RebarBarType barType, Element host, XYZ normal,
            IList<Curve> curves)
        {
            return new Rebar(document, shape, barType.Id, host?.Id ?? ElementId.InvalidElementId, normal, curves);
        }

        public ElementId GetShapeId()
        {
            return m_shapeId;
        }

        public ElementId GetHostId()
        {
            return m_hostId;
        }

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor()
        {
            return m_accessor;
        }

        public RebarConstraintsManager GetRebarConstraintsManager()
        {
            return m_constraintsManager;
        }

        /// <summary>
        /// Copies of the bar's curves, whatever the flags.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            // Revit builds the curves of the bar at barPositionIndex and adds hooks and bend arcs
            // unless they are suppressed; this stub ignores the index as well, so every bar
            // position gives the same stored curves.
            return RebarShapeDrivenAccessor.CopyOf(m_accessor.Curves);
        }

        public RebarBendData GetBendData()
        {
            return new RebarBendData(((RebarBarType)Document.GetElement(GetTypeId())).BarModelDiameter);
        }

        public RebarSplice GetRebarSplice(int end)
        {
            return m_splices[end];
        }

        internal void SetRebarSplice(int end, RebarSplice splice)
        {
            m_splices[end] = splice;
        }

        /// <summary>
        /// The bar type's lap length for the type of the splice at that end; 0 without a splice.
        /// </summary>
        public double GetLapLength(int end)
        {
            RebarSplice splice = m_splices[end];
            return splice == null ? 0 : ((RebarBarType)Document.GetElement(GetTypeId())).GetLapLength(splice.SpliceTypeId);
        }

        public double GetSpliceStaggerLength(int end)
        {
            RebarSplice splice = m_splices[end];
            return (splice == null ? null : Document.GetElement(splice.SpliceTypeId) as RebarSpliceType)?.StaggerLength ?? 0;
        }

        public double GetStaggerOffset(int end)
        {
            return m_staggerOffsets[end];
        }

        public void SetStaggerOffset(double offset, int end)
        {
            m_staggerOffsets[end] = offset;
        }

        public void ResetMovedBarTransform(int barPositionIndex)
        {
            m_movedBarTransforms.Remove(barPositionIndex);
        }

        public void MoveBarInSet(int barPositionIndex, Transform transform)
        {
            m_movedBarTransforms[barPositionIndex] = transform;
        }

        public Transform GetMovedBarTransform(int barPositionIndex)
        {
            return m_movedBarTransforms.TryGetValue(barPositionIndex, out Transform transform) ? transform : Transform.Identity;
        }

        public ElementId GetHookTypeId(int end)
        {
            return m_hookTypeIds[end];
        }

        public ElementId GetEndTreatmentTypeId(int end)
        {
            return m_endTreatmentTypeIds[end];
        }

        public void SetEndTreatmentTypeId(int end, ElementId endTreatmentTypeId)
        {
            m_endTreatmentTypeIds[end] = endTreatmentTypeId;
        }

        public ElementId GetCrankTypeId(int end)
        {
            return m_crankTypeIds[end];
        }

        public void EnableCrankLengthOverride(bool enable)
        {
            m_crankLengthOverrideEnabled = enable;
        }

        public bool IsCrankLengthOverrideEnabled()
        {
            return m_crankLengthOverrideEnabled;
        }

        public double GetCrankRatio(int end)
        {
            return m_crankRatios[end];
        }

        public void SetCrankRatioOverride(int end, double ratio)
        {
            m_crankRatios[end] = ratio;
        }

        public double GetCrankOffsetLength(int end)
        {
            return m_crankOffsetLengths[end];
        }

        public void SetCrankOffsetLengthOverride(int end, double length)
        {
            m_crankOffsetLengths[end] = length;
        }

        public double GetCrankLength(int end)
        {
            return m_crankLengths[end];
        }

        public void SetCrankLengthOverride(int end, double length)
        {
            m_crankLengths[end] = length;
        }

        public RebarTerminationOrientation GetTerminationOrientation(int end)
        {
            return m_terminationOrientations[end];
        }

        public void SetTerminationOrientation(int end, RebarTerminationOrientation orientation)
        {
            m_terminationOrientations[end] = orientation;
        }

        public double GetTerminationRotationAngle(int end)
        {
            return m_terminationRotationAngles[end];
        }

        public void SetTerminationRotationAngle(int end, double angle)
        {
            m_terminationRotationAngles[end] = angle;
        }

        /// <summary>
        /// The end point of the bar at that end.
        /// </summary>
        internal XYZ GetEndPoint(int end)
        {
            List<Curve> curves = m_accessor.Curves;
            return end == 0 ? curves[0].GetEndPoint(0) : curves[curves.Count - 1].GetEndPoint(1);
        }

        /// <summary>
        /// The direction of the bar's segment at that end.
        /// </summary>
        internal XYZ GetEndDirection(int end)
        {
            Curve curve = end == 0 ? m_accessor.Curves[0] : m_accessor.Curves[m_accessor.Curves.Count - 1];
            return (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
        }

        internal void SetTerminations(BarTerminationsData terminations)
        {
            m_hookTypeIds[0] = terminations.HookTypeIdAtStart;
            m_hookTypeIds[1] = terminations.HookTypeIdAtEnd;
            m_endTreatmentTypeIds[0] = terminations.EndTreatmentTypeIdAtStart;
            m_endTreatmentTypeIds[1] = terminations.EndTreatmentTypeIdAtEnd;
            m_crankTypeIds[0] = terminations.CrankTypeIdAtStart;
            m_crankTypeIds[1] = terminations.CrankTypeIdAtEnd;
            m_terminationOrientations[0] = terminations.TerminationOrientationAtStart;
            m_terminationOrientations[1] = terminations.TerminationOrientationAtEnd;
            m_terminationRotationAngles[0] = terminations.TerminationRotationAngleAtStart;
            m_terminationRotationAngles[1] = terminations.TerminationRotationAngleAtEnd;
        }

        /// <summary>
        /// A copy moved by the translation: same type, shape, host, curves, normal, layout, terminations, stagger offsets and
        /// moved bars; no splices and no preferred constraints.
        /// </summary>
        internal Rebar Copy(XYZ translation)
        {
            RebarShape shape = (RebarShape)Document.GetElement(m_shapeId);
            Transform move = Transform.CreateTranslation(translation);
            var copy = new Rebar(Document, shape, GetTypeId(), m_hostId, m_accessor.Normal,
                m_accessor.Curves.Select(c => c.CreateTransformed(move)).ToList());
            copy.LayoutRule = LayoutRule;
            copy.NumberOfBarPositions = NumberOfBarPositions;
            copy.m_accessor.ArrayLength = m_accessor.ArrayLength;
            copy.m_accessor.BarsOnNormalSide = m_accessor.BarsOnNormalSide;
            m_hookTypeIds.CopyTo(copy.m_hookTypeIds, 0);
            m_endTreatmentTypeIds.CopyTo(copy.m_endTreatmentTypeIds, 0);
            m_crankTypeIds.CopyTo(copy.m_crankTypeIds, 0);
            m_terminationOrientations.CopyTo(copy.m_terminationOrientations, 0);
            m_terminationRotationAngles.CopyTo(copy.m_terminationRotationAngles, 0);
            m_staggerOffsets.CopyTo(copy.m_staggerOffsets, 0);
            foreach (var moved in m_movedBarTransforms)
            {
                copy.m_movedBarTransforms[moved.Key] = moved.Value;
            }
            return copy;
        }
    }

    public class RebarShapeDrivenAccessor
    {
        private readonly Rebar m_rebar;

        internal RebarShapeDrivenAccessor(Rebar rebar, IList<Curve> curves, XYZ normal)
        {
            m_rebar = rebar;
            Curves = CopyOf(curves);
            Normal = normal;
        }

        internal List<Curve> Curves { get; set; }

        internal static List<Curve> CopyOf(IEnumerable<Curve> curves)
        {
            return curves.Select(c => c.CreateTransformed(Transform.Identity)).ToList();
        }

        internal bool BarsOnNormalSide { get; set; } = true;

        public XYZ Normal { get; private set; }

        public double ArrayLength { get; internal set; }

        public bool UseRebarConstraintsToProduceVaryingBars { get; set; }

        /// <summary>
        /// A line from the first curve's start along the normal (against it when the bars are not on the normal side), as long as
        /// the array, or of length 1 for a single bar.
        /// </summary>
        public Line GetDistributionPath()
        {
            XYZ start = Curves[0].GetEndPoint(0);
            XYZ direction = BarsOnNormalSide ? Normal : -Normal;
            return Line.CreateBound(start, start + direction * (m_rebar.LayoutRule == RebarLayoutRule.Single ? 1 : ArrayLength));
        }

        public void SetRebarShapeFromCurves(RebarStyle style, StirrupTieAttachmentType attachment, IList<Curve> curves, XYZ norm,
            BarTerminationsData terminations, RebarShapeMultiplanarDefinition multiplanarDefinition = null)
        {
            // Revit uses the style and attachment type and matches the curves to a rebar shape;
            // here style, attachment and multiplanarDefinition are ignored, and the shape id set
            // at creation never changes.
            Curves = CopyOf(curves);
            Normal = norm;
            m_rebar.SetTerminations(terminations);
        }

        /// <summary>
        /// Host side: lays the set out as a fixed number of bars, a change of the layout parameter that the next commit hands to
        /// the updaters.
        /// </summary>
        public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar,
            bool includeLastBar)
        {
            // includeFirstBar and includeLastBar are ignored here and no argument is checked,
            // whereas Revit leaves out the first or last bar when told to and throws on an invalid
            // number of positions or array length.
            m_rebar.LayoutRule = RebarLayoutRule.FixedNumber;
            m_rebar.NumberOfBarPositions = numberOfBarPositions;
            ArrayLength = arrayLength;
            BarsOnNormalSide = barsOnNormalSide;
            m_rebar.Document.RecordChange(m_rebar.Id, BuiltInParameter.REBAR_ELEM_LAYOUT_RULE);
        }

        /// <summary>
        /// Host side: lays the set out as a single bar, a change of the layout parameter.
        /// </summary>
        public void SetLayoutAsSingle()
        {
            m_rebar.LayoutRule = RebarLayoutRule.Single;
            m_rebar.NumberOfBarPositions = 1;
            m_rebar.Document.RecordChange(m_rebar.Id, BuiltInParameter.REBAR_ELEM_LAYOUT_RULE);
        }
    }
}
