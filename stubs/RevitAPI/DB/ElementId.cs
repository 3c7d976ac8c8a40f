// Part of the stand-in for Autodesk Revit's API (Revit does not run here): element ids, with value equality.
namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        internal ElementId(long value)
        {
            Value = value;
        }

        public ElementId(BuiltInParameter parameter)
            : this((long)parameter)
        {
        }

        internal long Value { get; }

        public static ElementId InvalidElementId => new ElementId(-1);

        public static bool operator ==(ElementId left, ElementId right)
        {
            return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        }

        public static bool operator !=(ElementId left, ElementId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is ElementId other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
