// Part of the stand-in for Autodesk Revit's API (Revit does not run here): surfaces and faces.
using System;

namespace Autodesk.Revit.DB
{
    public abstract class Surface
    {
    }

    public class Plane : Surface
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            XYZ reference = Math.Abs(Normal.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            XVec = (reference - Normal * reference.DotProduct(Normal)).Normalize();
            YVec = Normal.CrossProduct(XVec);
        }

        public XYZ Normal { get; }

        public XYZ Origin { get; }

        public XYZ XVec { get; }

        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            return new Plane(normal, origin);
        }

        /// <summary>
        /// The plane coordinates of the point's projection and its (unsigned) distance to the plane.
        /// </summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ offset = point - Origin;
            uv = new UV(offset.DotProduct(XVec), offset.DotProduct(YVec));
            distance = Math.Abs(offset.DotProduct(Normal));
        }
    }

    /// <summary>
    /// Declared for host-face constraints; the stand-in has no host geometry and makes no faces.
    /// </summary>
    public abstract class Face
    {
    }

    public class PlanarFace : Face
    {
        private PlanarFace()
        {
        }

        public XYZ FaceNormal { get; }
    }
}
