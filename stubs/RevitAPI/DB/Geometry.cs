// Stand-in for Revit's API (Autodesk.Revit.DB geometry types); it is not Revit. The math is real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
  public class XYZ
  {
    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero => new XYZ(0, 0, 0);
    public static XYZ BasisX => new XYZ(1, 0, 0);
    public static XYZ BasisY => new XYZ(0, 1, 0);
    public static XYZ BasisZ => new XYZ(0, 0, 1);

    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public XYZ Normalize() { var l = GetLength(); return l == 0 ? Zero : this / l; }
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    public XYZ Add(XYZ o) => this + o;
    public XYZ Subtract(XYZ o) => this - o;
    public XYZ Multiply(double d) => this * d;
    public double AngleTo(XYZ o)
    {
      var c = DotProduct(o) / (GetLength() * o.GetLength());
      return Math.Acos(Math.Max(-1, Math.Min(1, c)));
    }

    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => a * -1;
    public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
    public static XYZ operator *(double d, XYZ a) => a * d;
    public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);

    public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
  }

  public class UV
  {
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
  }

  /// <summary>An affine transform: three basis vectors and an origin.</summary>
  public class Transform
  {
    public Transform(Transform source)
    {
      BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; Origin = source.Origin;
    }

    private Transform() { }

    public static Transform Identity => new Transform { BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ, Origin = XYZ.Zero };

    public static Transform CreateTranslation(XYZ v) { var t = Identity; t.Origin = v; return t; }

    /// <summary>Rotation about an axis through the origin (Rodrigues' formula).</summary>
    public static Transform CreateRotation(XYZ axis, double angle)
    {
      var k = axis.Normalize();
      XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
      return new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ), Origin = XYZ.Zero };
    }

    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }
    public XYZ Origin { get; set; }

    public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
    public double Scale => BasisX.GetLength();
    public bool IsIdentity => OfPoint(XYZ.Zero).IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

    public Transform Multiply(Transform right) => this * right;

    public Transform ScaleBasis(double s) => new Transform { BasisX = BasisX * s, BasisY = BasisY * s, BasisZ = BasisZ * s, Origin = Origin };

    public Transform Inverse
    {
      get
      {
        // Rows of the inverse 3x3 are the cross products of the columns divided by the determinant.
        var det = Determinant;
        var r0 = BasisY.CrossProduct(BasisZ) / det;
        var r1 = BasisZ.CrossProduct(BasisX) / det;
        var r2 = BasisX.CrossProduct(BasisY) / det;
        var inv = new Transform
        {
          BasisX = new XYZ(r0.X, r1.X, r2.X),
          BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
          BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
          Origin = XYZ.Zero
        };
        inv.Origin = -inv.OfVector(Origin);
        return inv;
      }
    }

    public static Transform operator *(Transform a, Transform b) => new Transform
    {
      BasisX = a.OfVector(b.BasisX),
      BasisY = a.OfVector(b.BasisY),
      BasisZ = a.OfVector(b.BasisZ),
      Origin = a.OfPoint(b.Origin)
    };
  }

  public class BoundingBoxXYZ
  {
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
  }

  public class Plane
  {
    private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
    public XYZ Normal { get; }
    public XYZ Origin { get; }
    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
  }

  public class Rectangle
  {
    public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public int Left { get; }
    public int Top { get; }
    public int Right { get; }
    public int Bottom { get; }
  }

  public enum Visibility { Invisible, Visible }

  public class Options
  {
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public View View { get; set; }
  }

  public abstract class GeometryObject
  {
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    public Visibility Visibility { get; set; } = Visibility.Visible;
    internal abstract IEnumerable<XYZ> Points(Transform t);
  }

  public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
  {
    private readonly List<GeometryObject> objects;
    public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    internal override IEnumerable<XYZ> Points(Transform t) => objects.SelectMany(o => o.Points(t));
  }

  public class GeometryInstance : GeometryObject
  {
    public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
    public GeometryElement SymbolGeometry { get; }
    public Transform Transform { get; }
    public GeometryElement GetInstanceGeometry() => new GeometryElement(SymbolGeometry.Select(o => o.Transformed(Transform)));
    internal override IEnumerable<XYZ> Points(Transform t) => SymbolGeometry.Points(t * Transform);
  }

  public static class GeometryObjectExtensions
  {
    internal static GeometryObject Transformed(this GeometryObject o, Transform t)
    {
      switch (o)
      {
        case Mesh m: return m.get_Transformed(t);
        case Curve c: return c.CreateTransformed(t);
        case GeometryInstance gi: return new GeometryInstance(gi.SymbolGeometry, t * gi.Transform);
        case GeometryElement ge: return new GeometryElement(ge.Select(x => x.Transformed(t)));
        default: return o;
      }
    }
  }

  public class MeshTriangle
  {
    private readonly Mesh mesh;
    private readonly int[] indices;
    internal MeshTriangle(Mesh mesh, int[] indices) { this.mesh = mesh; this.indices = indices; }
    public XYZ get_Vertex(int i) => mesh.Vertices[indices[i]];
    public uint get_Index(int i) => (uint)indices[i];
  }

  public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

  /// <summary>
  /// A triangulated mesh. Besides Revit's members it carries what a polymesh needs (normals, their
  /// distribution and UVs), which the host sets when it builds a model.
  /// </summary>
  public class Mesh : GeometryObject
  {
    /// <summary>
    /// Revit gives Mesh no public constructor; there, meshes come from triangulating faces or from
    /// builders, while here the host builds them directly from vertices and index triples.
    /// </summary>
    public Mesh(IList<XYZ> vertices, IList<int> triangleIndices)
    {
      Vertices = vertices.ToList();
      TriangleIndices = triangleIndices.ToList();
    }

    public IList<XYZ> Vertices { get; }
    public IList<int> TriangleIndices { get; }
    public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    public DistributionOfNormals DistributionOfNormals { get; set; } = DistributionOfNormals.OnEachFacet;
    public IList<XYZ> Normals { get; set; }
    public IList<UV> UVs { get; set; }
    /// <summary>The colour the exporter reports when MaterialElementId is not a Material.</summary>
    public Color Color { get; set; } = new Color(127, 127, 127);
    /// <summary>The transparency (0 to 1) the exporter reports when MaterialElementId is not a Material.</summary>
    public double Transparency { get; set; }
    /// <summary>An appearance override (decals) that the exporter's MaterialNode carries.</summary>
    public Visual.Asset AppearanceOverride { get; set; }

    public int NumTriangles => TriangleIndices.Count / 3;
    public MeshTriangle get_Triangle(int i) => new MeshTriangle(this, TriangleIndices.Skip(3 * i).Take(3).ToArray());

    public Mesh get_Transformed(Transform t) => new Mesh(Vertices.Select(t.OfPoint).ToList(), TriangleIndices)
    {
      MaterialElementId = MaterialElementId,
      DistributionOfNormals = DistributionOfNormals,
      Normals = Normals?.Select(n => t.OfVector(n).Normalize()).ToList(),
      UVs = UVs,
      Color = Color,
      Transparency = Transparency,
      AppearanceOverride = AppearanceOverride,
      Visibility = Visibility,
      GraphicsStyleId = GraphicsStyleId
    };

    internal override IEnumerable<XYZ> Points(Transform t) => Vertices.Select(t.OfPoint);
  }

  public class Face : GeometryObject
  {
    private readonly Mesh triangulation;
    public Face(Mesh triangulation) { this.triangulation = triangulation; }
    /// <summary>
    /// Gives back the mesh passed to the constructor, the same object on every call, so a change
    /// made to it shows in later calls; Revit builds the triangulation from the face's surface.
    /// </summary>
    public Mesh Triangulate() => triangulation;
    internal override IEnumerable<XYZ> Points(Transform t) => triangulation.Points(t);
  }

  public class PlanarFace : Face
  {
    public PlanarFace(Mesh triangulation, XYZ normal, XYZ origin) : base(triangulation) { FaceNormal = normal; Origin = origin; }
    public XYZ FaceNormal { get; }
    public XYZ Origin { get; }
  }

  public abstract class Curve : GeometryObject
  {
    /// <summary>
    /// Always true in this stub, unlike Revit, where an unbound line such as one made by
    /// Line.CreateUnbound reports false.
    /// </summary>
    public bool IsBound => true;
    public abstract XYZ GetEndPoint(int index);
    public abstract IList<XYZ> Tessellate();
    internal abstract Curve CreateTransformed(Transform t);
    internal override IEnumerable<XYZ> Points(Transform t) => Tessellate().Select(t.OfPoint);
  }

  public class Line : Curve
  {
    private readonly XYZ start, end;
    private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
    public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
    public XYZ Origin => start;
    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
    public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    internal override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(start), t.OfPoint(end)) { GraphicsStyleId = GraphicsStyleId };
  }

  /// <summary>A circular arc from the start angle to the end angle, counterclockwise in the x/y axes.</summary>
  public class Arc : Curve
  {
    private readonly XYZ center, xAxis, yAxis;
    private readonly double radius, startAngle, endAngle;

    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
      this.center = center; this.radius = radius; this.startAngle = startAngle; this.endAngle = endAngle; this.xAxis = xAxis; this.yAxis = yAxis;
    }

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
      new Arc(center, radius, startAngle, endAngle, xAxis.Normalize(), yAxis.Normalize());

    private XYZ At(double a) => center + xAxis * (radius * Math.Cos(a)) + yAxis * (radius * Math.Sin(a));
    public override XYZ GetEndPoint(int index) => At(index == 0 ? startAngle : endAngle);

    public override IList<XYZ> Tessellate()
    {
      var n = Math.Max(2, (int)Math.Ceiling((endAngle - startAngle) / (Math.PI / 24)));
      return Enumerable.Range(0, n + 1).Select(i => At(startAngle + (endAngle - startAngle) * i / n)).ToList();
    }

    internal override Curve CreateTransformed(Transform t) =>
      new Arc(t.OfPoint(center), radius * t.Scale, startAngle, endAngle, t.OfVector(xAxis).Normalize(), t.OfVector(yAxis).Normalize()) { GraphicsStyleId = GraphicsStyleId };
  }

  /// <summary>A curve through the given points; stands for ellipses and splines.</summary>
  public class NurbSpline : Curve
  {
    private readonly IList<XYZ> points;
    public NurbSpline(IList<XYZ> points) { this.points = points; }
    public override XYZ GetEndPoint(int index) => index == 0 ? points[0] : points[points.Count - 1];
    /// <summary>
    /// Returns a copy of the points given to the constructor, so the curve is the polyline through
    /// them; Revit evaluates the spline itself and picks its own points.
    /// </summary>
    public override IList<XYZ> Tessellate() => points.ToList();
    internal override Curve CreateTransformed(Transform t) => new NurbSpline(points.Select(t.OfPoint).ToList()) { GraphicsStyleId = GraphicsStyleId };
  }

  /// <summary>
  /// Derives from NurbSpline here, so an ellipse matches an "is NurbSpline" test or a NurbSpline
  /// case; in Revit, Ellipse derives from Curve directly and matches neither.
  /// </summary>
  public class Ellipse : NurbSpline
  {
    public Ellipse(IList<XYZ> points) : base(points) { }
  }

  public class Reference
  {
    public Reference(Element element, GeometryObject geometryObject) { ElementId = element.Id; GeometryObject = geometryObject; }
    public ElementId ElementId { get; }
    internal GeometryObject GeometryObject { get; }
  }
}
