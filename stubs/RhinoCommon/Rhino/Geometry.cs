// Stand-in for RhinoCommon's Rhino.Geometry: the point type the project's scripts and _Point use.
namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }
}
