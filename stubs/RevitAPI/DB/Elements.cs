// Stand-in for Revit's API (Autodesk.Revit.DB elements); it is not Revit. Elements hold what the host puts in.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
  public class ElementId : IEquatable<ElementId>
  {
    public ElementId(int id) { IntegerValue = id; }
    public ElementId(BuiltInCategory category) : this((int)category) { }
    public int IntegerValue { get; }
    public static ElementId InvalidElementId => new ElementId(-1);

    public bool Equals(ElementId other) => other is object && other.IntegerValue == IntegerValue;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
  }

  public class Color
  {
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
    private Color() { }
    /// <summary>A colour with no value, as Revit gives for an unset colour.</summary>
    public static Color InvalidColorValue => new Color();
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsValid { get; }
  }

  public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
  public enum GraphicsStyleType { Projection, Cut }

  public class Category
  {
    private readonly Dictionary<GraphicsStyleType, int?> lineWeights = new Dictionary<GraphicsStyleType, int?>();
    private readonly Dictionary<GraphicsStyleType, ElementId> linePatterns = new Dictionary<GraphicsStyleType, ElementId>();

    public Category(BuiltInCategory id, string name, CategoryType type) { Id = new ElementId(id); Name = name; CategoryType = type; }
    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public Color LineColor { get; set; } = new Color(0, 0, 0);
    public int? GetLineWeight(GraphicsStyleType type) => lineWeights.TryGetValue(type, out var w) ? w : null;
    public void SetLineWeight(int lineWeight, GraphicsStyleType type) => lineWeights[type] = lineWeight;
    public ElementId GetLinePatternId(GraphicsStyleType type) => linePatterns.TryGetValue(type, out var p) ? p : ElementId.InvalidElementId;
    public void SetLinePatternId(ElementId id, GraphicsStyleType type) => linePatterns[type] = id;
  }

  public class Element
  {
    public Element(string name = "") { Name = name; Parameters = new ParameterSet(this); }

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string Name { get; set; }
    public Document Document { get; internal set; }
    public Category Category { get; set; }
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public ParameterSet Parameters { get; }
    public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

    /// <summary>The type element's id, or InvalidElementId.</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId GetTypeId() => TypeId;

    /// <summary>Model geometry, in model coordinates; set by the host.</summary>
    public GeometryElement Geometry { get; set; }

    /// <summary>True for RPC content: Revit's exporter reports it through OnRPC instead of meshes.</summary>
    public bool IsRPC { get; set; }

    /// <summary>The view this element is drawn in only (annotations), or InvalidElementId for model elements.</summary>
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

    public bool IsHidden(View view) => view.HiddenElementIds.Contains(Id);

    public virtual Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);

    /// <summary>
    /// Options is ignored, so every call returns the same host-set geometry. Revit varies it with
    /// the options' view and detail level.
    /// </summary>
    public GeometryElement get_Geometry(Options options) => Geometry;

    public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.GeometryObject;
  }

  public class Family : Element
  {
    public Family(string name) : base(name) { }
    internal List<ElementId> SymbolIds { get; } = new List<ElementId>();
    public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
  }

  public class FamilySymbol : Element
  {
    public FamilySymbol(string name) : base(name) { }
    public Family Family { get; internal set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// Sets the flag at once. Unlike Revit, no open transaction is required.
    /// </summary>
    public void Activate() => IsActive = true;
  }

  public class FamilyInstance : Element
  {
    public FamilyInstance(FamilySymbol symbol, XYZ point) : base(symbol.Name) { Symbol = symbol; Point = point; TypeId = symbol.Id; }
    public FamilySymbol Symbol { get; }
    /// <summary>The insertion point (Revit's LocationPoint.Point).</summary>
    public XYZ Point { get; }
  }

  public class Level : Element
  {
    public Level(string name, double elevation) : base(name) { ProjectElevation = elevation; }
    public double ProjectElevation { get; set; }
  }

  public class Opening : Element { }

  public class ModelCurve : Element
  {
    public ModelCurve(Curve curve) { GeometryCurve = curve; Geometry = new GeometryElement(new[] { curve }); }
    public Curve GeometryCurve { get; }
  }

  public class ModelLine : ModelCurve
  {
    public ModelLine(Curve curve) : base(curve) { }
    public Element LineStyle { get; set; }
  }

  public class DetailCurve : Element
  {
    public DetailCurve(Curve curve) { GeometryCurve = curve; Geometry = new GeometryElement(new[] { curve }); }
    public Curve GeometryCurve { get; }
  }

  public class TextNote : Element
  {
    public TextNote(string text, XYZ position, XYZ baseDirection, XYZ upDirection, double fontHeight, double width)
    {
      Text = text; Position = position; BaseDirection = baseDirection; UpDirection = upDirection; FontHeight = fontHeight; Width = width;
    }
    public string Text { get; }
    public XYZ Position { get; }
    public XYZ BaseDirection { get; }
    public XYZ UpDirection { get; }
    public double FontHeight { get; }
    public double Width { get; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    public VerticalTextAlignment VerticalAlignment { get; set; } = VerticalTextAlignment.Top;
  }

  public class GraphicsStyle : Element
  {
    public GraphicsStyle(Category category, GraphicsStyleType type) : base(category.Name) { GraphicsStyleCategory = category; GraphicsStyleType = type; }
    public Category GraphicsStyleCategory { get; }
    public GraphicsStyleType GraphicsStyleType { get; }
  }

  public class ElementFilter
  {
    private readonly Func<Element, bool> predicate;
    /// <summary>
    /// Wraps any predicate. Revit's ElementFilter cannot be built directly, only through its
    /// subclasses.
    /// </summary>
    public ElementFilter(Func<Element, bool> predicate) { this.predicate = predicate; }
    public bool PassesFilter(Element element) => predicate(element);
  }

  public class ParameterFilterElement : Element
  {
    private readonly ICollection<ElementId> categories;
    private readonly ElementFilter filter;
    public ParameterFilterElement(string name, ICollection<ElementId> categories, ElementFilter filter) : base(name) { this.categories = categories; this.filter = filter; }
    public ICollection<ElementId> GetCategories() => categories.ToList();
    public ElementFilter GetElementFilter() => filter;
  }

  public class FillPattern
  {
    public FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
    public bool IsSolidFill { get; }
  }

  public class FillPatternElement : Element
  {
    private readonly FillPattern pattern;
    public FillPatternElement(string name, FillPattern pattern) : base(name) { this.pattern = pattern; }
    public FillPattern GetFillPattern() => pattern;
  }

  public enum LinePatternSegmentType { Invalid = -1, Dash = 0, Space = 1, Dot = 2 }

  public class LinePatternSegment
  {
    public LinePatternSegment(LinePatternSegmentType type, double length) { Type = type; Length = length; }
    public LinePatternSegmentType Type { get; set; }
    public double Length { get; set; }
  }

  public class LinePattern
  {
    private readonly List<LinePatternSegment> segments;
    public LinePattern(IEnumerable<LinePatternSegment> segments) { this.segments = segments.ToList(); }
    public IList<LinePatternSegment> GetSegments() => segments.Select(s => new LinePatternSegment(s.Type, s.Length)).ToList();
  }

  public class LinePatternElement : Element
  {
    private readonly LinePattern pattern;
    public LinePatternElement(string name, LinePattern pattern) : base(name) { this.pattern = pattern; }
    public LinePattern GetLinePattern() => pattern;
  }

  public class Material : Element
  {
    public Material(string name) : base(name) { }
    public Color Color { get; set; } = new Color(127, 127, 127);
    /// <summary>
    /// Transparency and Smoothness take any int here, while Revit's setters reject values outside 0
    /// to 100, the range MaterialNode's division by 100 assumes.
    /// </summary>
    public int Transparency { get; set; }
    public int Smoothness { get; set; } = 50;
    public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
  }

  public class AppearanceAssetElement : Element
  {
    private readonly Asset asset;
    public AppearanceAssetElement(string name, Asset asset) : base(name) { this.asset = asset; }
    public Asset GetRenderingAsset() => asset;
  }

  public class RevitLinkType : Element
  {
    public RevitLinkType(string name, Document linkedDocument) : base(name) { LinkedDocument = linkedDocument; Category = LinksCategory(); }
    internal static Category LinksCategory() => new Category(BuiltInCategory.OST_RvtLinks, "RVT Links", CategoryType.Model);
    /// <summary>The loaded document, or null when the link is unloaded.</summary>
    public Document LinkedDocument { get; set; }
    public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkedDocument != null;
  }

  public class RevitLinkInstance : Element
  {
    public RevitLinkInstance(RevitLinkType type, Transform transform) : base(type.Name) { TypeId = type.Id; LinkType = type; Transform = transform; Category = RevitLinkType.LinksCategory(); }
    public RevitLinkType LinkType { get; }
    public Transform Transform { get; }
    public Document GetLinkDocument() => LinkType.LinkedDocument;
  }

  public class SketchPlane : Element
  {
    private SketchPlane(Plane plane) { Plane = plane; }
    public Plane Plane { get; }
    public Plane GetPlane() => Plane;
    /// <summary>
    /// Unlike Revit, creating the sketch plane needs no open transaction.
    /// </summary>
    public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane(plane));
  }
}
