// Stand-in for Revit's API (CustomExporter, export contexts and their nodes); it is not Revit. The
// exporter walks what the host put in the document and calls the context in Revit's order.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
  public enum RenderNodeAction { Proceed, Skip }
  public enum HorizontalTextAlignment { Left, Center, Right }
  public enum VerticalTextAlignment { Top, Middle, Bottom }

  public interface IExportContext
  {
    bool Start();
    void Finish();
    bool IsCanceled();
    RenderNodeAction OnElementBegin(ElementId elementId);
    void OnElementEnd(ElementId elementId);
    RenderNodeAction OnFaceBegin(FaceNode node);
    void OnFaceEnd(FaceNode node);
    RenderNodeAction OnInstanceBegin(InstanceNode node);
    void OnInstanceEnd(InstanceNode node);
    void OnLight(LightNode node);
    RenderNodeAction OnLinkBegin(LinkNode node);
    void OnLinkEnd(LinkNode node);
    void OnMaterial(MaterialNode node);
    void OnPolymesh(PolymeshTopology node);
    void OnRPC(RPCNode node);
    RenderNodeAction OnViewBegin(ViewNode node);
    void OnViewEnd(ElementId elementId);
  }

  public interface IExportContext2D : IExportContext
  {
    RenderNodeAction OnElementBegin2D(ElementNode node);
    void OnElementEnd2D(ElementNode node);
    RenderNodeAction OnCurve(CurveNode node);
    void OnLineSegment(LineSegment segment);
    void OnPolylineSegments(PolylineSegments segments);
    void OnText(TextNode node);
    RenderNodeAction OnFaceEdge2D(FaceEdgeNode node);
    RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node);
    RenderNodeAction OnPolyline(PolylineNode node);
  }

  public abstract class RenderNode { }

  public class ViewNode : RenderNode
  {
    public int LevelOfDetail { get; set; }
  }

  public class InstanceNode : RenderNode
  {
    private readonly Transform transform;
    internal InstanceNode(Transform transform) { this.transform = transform; }
    public Transform GetTransform() => new Transform(transform);
  }

  public class LinkNode : RenderNode
  {
    private readonly RevitLinkInstance link;
    internal LinkNode(RevitLinkInstance link) { this.link = link; }
    public Transform GetTransform() => new Transform(link.Transform);
    public Document GetDocument() => link.GetLinkDocument();
  }

  public class RPCNode : RenderNode { }
  public class LightNode : RenderNode { }
  public class FaceEdgeNode : RenderNode { }
  public class FaceSilhouetteNode : RenderNode { }
  public class PolylineNode : RenderNode { }

  public class FaceNode : RenderNode
  {
    private readonly Face face;
    internal FaceNode(Face face) { this.face = face; }
    public Face GetFace() => face;
  }

  public class ElementNode : RenderNode
  {
    internal ElementNode(ElementId id) { ElementId = id; }
    public ElementId ElementId { get; }
  }

  public class LineProperties
  {
    internal LineProperties(ElementId patternId) { PatternId = patternId; }
    public ElementId PatternId { get; }
  }

  public class CurveNode : RenderNode
  {
    private readonly Curve curve;
    internal CurveNode(Curve curve, ElementId patternId) { this.curve = curve; LineProperties = new LineProperties(patternId); }
    public Curve GetCurve() => curve;
    public LineProperties LineProperties { get; }
  }

  public class LineSegment : RenderNode
  {
    internal LineSegment(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
    public XYZ StartPoint { get; }
    public XYZ EndPoint { get; }
  }

  public class PolylineSegments : RenderNode
  {
    private readonly IList<XYZ> vertices;
    internal PolylineSegments(IList<XYZ> vertices) { this.vertices = vertices; }
    public IList<XYZ> GetVertices() => vertices.ToList();
  }

  public class FormattedText
  {
    private readonly string text;
    internal FormattedText(string text) { this.text = text; }
    /// <summary>The text with Revit's closing paragraph mark.</summary>
    public string GetPlainText() => text + "\r";
  }

  public class TextNode : RenderNode
  {
    private readonly TextNote note;
    public TextNode(TextNote note) { this.note = note; }
    public FormattedText GetFormattedText() => new FormattedText(note.Text);
    public double FontHeight => note.FontHeight;
    public XYZ Position => note.Position;
    public XYZ BaseDirection => note.BaseDirection;
    public XYZ UpDirection => note.UpDirection;
    public HorizontalTextAlignment HorizontalAlignment => note.HorizontalAlignment;
    public VerticalTextAlignment VerticalAlignment => note.VerticalAlignment;
    public double Width => note.Width;
    public double Height => note.FontHeight * note.Text.Split('\n').Length;
  }

  public class MaterialNode : RenderNode
  {
    private readonly Asset appearanceOverride;

    internal MaterialNode(Document document, Mesh mesh)
    {
      MaterialId = mesh.MaterialElementId;
      var material = document.GetElement(MaterialId) as Material;
      Color = material?.Color ?? mesh.Color;
      Transparency = material != null ? material.Transparency / 100.0 : mesh.Transparency;
      Smoothness = material?.Smoothness ?? 50;
      appearanceOverride = mesh.AppearanceOverride;
    }

    public ElementId MaterialId { get; }
    public Color Color { get; }
    public double Transparency { get; }
    public int Smoothness { get; }
    public bool HasOverriddenAppearance => appearanceOverride != null;
    public Asset GetAppearanceOverride() => appearanceOverride;
  }

  public class PolymeshFacet
  {
    private readonly int[] vertices;
    internal PolymeshFacet(int v1, int v2, int v3) { vertices = new[] { v1, v2, v3 }; }
    public int V1 => vertices[0];
    public int V2 => vertices[1];
    public int V3 => vertices[2];
    public IList<int> GetVertices() => vertices.ToList();
  }

  /// <summary>A mesh as the exporter hands it over: points, facets, normals in their distribution, UVs.</summary>
  public class PolymeshTopology
  {
    private readonly Mesh mesh;
    internal PolymeshTopology(Mesh mesh) { this.mesh = mesh; }

    public DistributionOfNormals DistributionOfNormals => mesh.DistributionOfNormals;
    public IList<XYZ> GetPoints() => mesh.Vertices.ToList();
    public IList<PolymeshFacet> GetFacets() =>
      Enumerable.Range(0, mesh.NumTriangles).Select(i => new PolymeshFacet(mesh.TriangleIndices[3 * i], mesh.TriangleIndices[3 * i + 1], mesh.TriangleIndices[3 * i + 2])).ToList();

    public IList<UV> GetUVs() => mesh.UVs?.ToList() ?? mesh.Vertices.Select(p => new UV(p.X, p.Y)).ToList();

    public IList<XYZ> GetNormals()
    {
      if (mesh.Normals != null)
      {
        return mesh.Normals.ToList();
      }
      var facetNormals = GetFacets().Select(f => (mesh.Vertices[f.V2] - mesh.Vertices[f.V1]).CrossProduct(mesh.Vertices[f.V3] - mesh.Vertices[f.V1]).Normalize()).ToList();
      switch (DistributionOfNormals)
      {
        case DistributionOfNormals.OnePerFace:
          return facetNormals.Take(1).ToList();
        case DistributionOfNormals.OnEachFacet:
          return facetNormals;
        default:
          var facets = GetFacets();
          return mesh.Vertices.Select((p, i) => facets.Select((f, k) => f.GetVertices().Contains(i) ? facetNormals[k] : XYZ.Zero)
            .Aggregate(XYZ.Zero, (a, b) => a + b).Normalize()).ToList();
      }
    }
  }

  public class CustomExporter
  {
    private readonly Document document;
    private readonly IExportContext context;

    public CustomExporter(Document document, IExportContext context) { this.document = document; this.context = context; }

    /// <summary>
    /// All four flags are stored but never read. Annotation elements reach a 2D context, and
    /// exceptions from the context propagate, whatever they are set to.
    /// </summary>
    public bool ShouldStopOnError { get; set; }
    public bool Export2DGeometricObjectsIncludingPatternLines { get; set; }
    public bool Export2DIncludingAnnotationObjects { get; set; }
    public bool IncludeGeometricObjects { get; set; }

    /// <summary>Walks the view's visible elements (links of a 3D view included, inside their instance's element), calling the context.</summary>
    public void Export(View view)
    {
      var context2D = context as IExportContext2D;
      var elements = document.Elements
        .Where(e => !e.IsHidden(view) && (e.OwnerViewId == view.Id || (e.OwnerViewId == ElementId.InvalidElementId && (e.Geometry != null || e.IsRPC || e is RevitLinkInstance))))
        .Where(e => context2D != null ? !(e is RevitLinkInstance) : e.OwnerViewId == ElementId.InvalidElementId)
        .ToList();
      var caption = "Exporting " + view.Name;
      var cancelled = false;

      if (context.Start())
      {
        var viewNode = new ViewNode();
        context.OnViewBegin(viewNode);
        view.ExportedLevelOfDetail = viewNode.LevelOfDetail;
        document.Application.RaiseProgressChanged(caption, 0);
        for (var i = 0; i < elements.Count; i++)
        {
          if (cancelled = context.IsCanceled())
          {
            break;
          }
          if (context2D != null)
          {
            Export2D(context2D, elements[i]);
          }
          else
          {
            ExportElement(document, elements[i]);
          }
          document.Application.RaiseProgressChanged(caption, (i + 1) * 100 / elements.Count);
        }
        context.OnViewEnd(view.Id);
      }
      context.Finish();
      document.Application.RaiseViewsExportedByContext(cancelled ? RevitAPIEventStatus.Cancelled : RevitAPIEventStatus.Succeeded);
    }

    private void ExportLink(RevitLinkInstance link)
    {
      var linkDocument = link.GetLinkDocument();
      var node = new LinkNode(link);
      if (linkDocument != null && context.OnLinkBegin(node) == RenderNodeAction.Proceed)
      {
        foreach (var e in linkDocument.Elements.Where(e => e.Geometry != null || e.IsRPC).ToList())
        {
          ExportElement(linkDocument, e);
        }
        context.OnLinkEnd(node);
      }
    }

    private void ExportElement(Document doc, Element element)
    {
      if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
      {
        if (element is RevitLinkInstance link)
        {
          ExportLink(link);
        }
        else if (element.IsRPC)
        {
          context.OnRPC(new RPCNode());
        }
        else
        {
          Walk(element.Geometry, o => ExportGeometry(doc, o));
        }
      }
      context.OnElementEnd(element.Id);
    }

    /// <summary>Descends through instances and nested geometry, handing every other object to leaf.</summary>
    private void Walk(IEnumerable<GeometryObject> geometry, System.Action<GeometryObject> leaf)
    {
      foreach (var o in geometry)
      {
        if (o is GeometryInstance gi)
        {
          var node = new InstanceNode(gi.Transform);
          if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
          {
            Walk(gi.SymbolGeometry, leaf);
          }
          context.OnInstanceEnd(node);
        }
        else if (o is GeometryElement ge)
        {
          Walk(ge, leaf);
        }
        else
        {
          leaf(o);
        }
      }
    }

    private void ExportGeometry(Document doc, GeometryObject o)
    {
      switch (o)
      {
        case Face f:
          var faceNode = new FaceNode(f);
          if (context.OnFaceBegin(faceNode) == RenderNodeAction.Proceed)
          {
            ExportMesh(doc, f.Triangulate());
          }
          context.OnFaceEnd(faceNode);
          break;
        case Mesh m:
          ExportMesh(doc, m);
          break;
      }
    }

    private void ExportMesh(Document doc, Mesh mesh)
    {
      if (mesh.Visibility == Visibility.Visible)
      {
        // OnMaterial is called before every visible mesh, even when the material repeats. Revit
        // calls it only when the material changes.
        context.OnMaterial(new MaterialNode(doc, mesh));
        context.OnPolymesh(new PolymeshTopology(mesh));
      }
    }

    private void Export2D(IExportContext2D context2D, Element element)
    {
      var node = new ElementNode(element.Id);
      if (context2D.OnElementBegin2D(node) == RenderNodeAction.Proceed)
      {
        if (element is TextNote note)
        {
          context2D.OnText(new TextNode(note));
        }
        if (element.Geometry != null)
        {
          Walk(element.Geometry, o => Export2DGeometry(context2D, o));
        }
      }
      context2D.OnElementEnd2D(node);
    }

    private void Export2DGeometry(IExportContext2D context2D, GeometryObject o)
    {
      switch (o)
      {
        case Curve c:
          if (context2D.OnCurve(new CurveNode(c, LinePatternOf(c))) == RenderNodeAction.Proceed)
          {
            if (c is Line)
            {
              context2D.OnLineSegment(new LineSegment(c.GetEndPoint(0), c.GetEndPoint(1)));
            }
            else
            {
              context2D.OnPolylineSegments(new PolylineSegments(c.Tessellate()));
            }
          }
          break;
        case Face f:
          var faceNode = new FaceNode(f);
          // OnFaceBegin's result is ignored and nothing is sent between the pair. This stub never
          // calls OnFaceEdge2D, OnFaceSilhouette2D, OnPolyline or OnLight, all of which Revit's
          // exporter can call.
          context2D.OnFaceBegin(faceNode);
          context2D.OnFaceEnd(faceNode);
          break;
      }
    }

    private ElementId LinePatternOf(Curve curve)
    {
      var style = document.GetElement(curve.GraphicsStyleId) as GraphicsStyle;
      return style?.GraphicsStyleCategory.GetLinePatternId(style.GraphicsStyleType) ?? ElementId.InvalidElementId;
    }
  }
}
