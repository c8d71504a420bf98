using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using PluginResources;
using PluginResources.dataStructures;
using TordaTro.Exporter.Collectors;
using TordaTro.Exporter.Converters;
using TordaTro.Exporter.Wrappers;
using Xunit;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  /// <summary>
  /// The 3D export through Host, along with the polymesh conversion and metadata collection it
  /// uses.
  /// </summary>
  public class ExportTests
  {
    /// <summary>
    /// One fixed file is shared by these tests. xUnit runs the tests of one class one at a time.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tordatro-export-test.json");

    private static Exception Export(Host host, Action<float> progress, Action<string> message = null, Utility.LevelOfDetail lod = Utility.LevelOfDetail.High)
    {
      // Deleted first, so a test that expects no file cannot see one left by an earlier export.
      File.Delete(Path);
      return host.Export(Path, Units.Meters, lod: lod, progress: progress, message: message);
    }

    private static JToken[] Nodes() => JObject.Parse(File.ReadAllText(Path))["nodes"].ToArray();

    private static Element Box(Document doc, string name, ElementId level, XYZ min, XYZ max) => doc.AddElement(new Element(name)
    {
      Category = new Category(BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model),
      LevelId = level,
      Geometry = new GeometryElement(new[] { Host.Box(min, max, ElementId.InvalidElementId) })
    });

    [Fact]
    public void ExportToFileWritesTheModelAndReportsProgress()
    {
      var host = new Host().WithSampleModel();
      // A second element named "Wall 1", written out as "Wall 1_2".
      host.Doc.AddElement(new Element("Wall 1") { Category = host.Wall.Category, LevelId = host.Level.Id, Geometry = host.Wall.Geometry });
      var progress = new List<float>();
      var messages = new List<string>();
      Assert.Null(Export(host, progress.Add, messages.Add));
      var nodes = Nodes();
      Assert.Equal(new[] { "Sample", "Level 1", "Walls", "Wall 1", "Wall 1_2" }, nodes.Select(n => (string)n["name"]));
      // The root, then the level, then the category, with both walls under the category.
      Assert.Equal(new[] { -1, 0, 1, 2, 2 }, nodes.Select(n => (int)n["parent"]));
      var geometry = nodes[3]["geometry"];
      var vertices = geometry["vertices"].Values<double>().ToList();
      // The largest coordinate, 10 ft, is 3.048 m.
      Assert.Equal(3.048, vertices.Max(), 6);
      Assert.Equal(vertices.Count, geometry["normals"].Count());
      // Two UVs per three coordinates.
      Assert.Equal(vertices.Count / 3 * 2, geometry["uvs"].Count());
      Assert.Equal(36, geometry["faces"].Count());
      Assert.Equal(host.Wall.Id.ToString(), (string)nodes[3]["metadata"]["Element ID"]);
      Assert.Equal(new[] { "Exporting {3D}", "Writing to file..." }, messages);
      Assert.Equal(new[] { 0f, 0.5f, 1f }, progress);
    }

    [Fact]
    public void PolymeshNormalsDuplicateOrShareVerticesAndUVsTakeTheTextureTransform()
    {
      var doc = new Host().Doc;
      var points = new[] { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(1, 1, 0) };
      var uvs = new[] { new UV(0, 0), new UV(1, 0), new UV(0, 1), new UV(1, 1) };
      var pointNormals = new[] { new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1), new XYZ(0, 0, 3) };
      // OnEachFacet comes with no normals, so they are taken from the triangles: +Z for both.
      foreach (var (d, normals) in new[] { (DistributionOfNormals.OnEachFacet, (XYZ[])null), (DistributionOfNormals.OnePerFace, new[] { new XYZ(0, 0, 2) }), (DistributionOfNormals.AtEachPoint, pointNormals) })
      {
        doc.AddElement(new Element(d.ToString()) { Geometry = new GeometryElement(new[] { new Mesh(points, new[] { 0, 1, 2, 1, 3, 2 }) { DistributionOfNormals = d, Normals = normals, UVs = uvs } }) });
      }
      var recorder = new Polymeshes();
      new CustomExporter(doc, recorder).Export(doc.AddElement(new View3D("{3D}")));
      // A quarter turn about X takes +Z to -Y, so every normal below points down.
      var rotate = Transform.CreateRotation(XYZ.BasisX, Math.PI / 2);
      var down = new XYZ(0, -1, 0);

      var facets = new MeshWrapper(0);
      new PolymeshTopologyConverter(facets, recorder.Meshes[0], rotate, Transform.Identity).ProcessPolymesh();
      // Run twice into one wrapper: the second run's indices start at 6, and each facet gets its
      // own three vertices.
      new PolymeshTopologyConverter(facets, recorder.Meshes[0], rotate, Transform.Identity).ProcessPolymesh();
      Assert.Equal(12, facets.Vertices.Count);
      Assert.Equal(new[] { 0, 1, 2, 4, 3, 5, 6, 7, 8, 10, 9, 11 }, facets.Faces.SelectMany(f => new[] { f.Index0, f.Index1, f.Index2 }));
      Assert.All(facets.Vertices, v => Assert.True(v.Normal.IsAlmostEqualTo(down)));
      Assert.Equal(new[] { 1.0, 0, 0, 1 }, facets.Vertices.Skip(4).Take(2).SelectMany(v => new[] { v.UV.U, v.UV.V }));

      var face = new MeshWrapper(0);
      // OnePerFace keeps the four shared points. The scale doubles UV (1,1) to (2,2).
      new PolymeshTopologyConverter(face, recorder.Meshes[1], rotate, Transform.Identity.ScaleBasis(2)).ProcessPolymesh();
      Assert.Equal(4, face.Vertices.Count);
      Assert.All(face.Vertices, v => Assert.True(v.Normal.IsAlmostEqualTo(down)));
      Assert.Equal(new[] { 0.0, 0, 2, 0, 0, 2, 2, 2 }, face.Vertices.SelectMany(v => new[] { v.UV.U, v.UV.V }));

      var point = new MeshWrapper(0);
      // With AtEachPoint, each point's normal is turned and normalized, so (0,0,3) becomes
      // (0,-1,0). The shift moves UV (1,1) to (1.5,1.25).
      new PolymeshTopologyConverter(point, recorder.Meshes[2], rotate, Transform.CreateTranslation(new XYZ(0.5, 0.25, 0))).ProcessPolymesh();
      Assert.Equal(pointNormals.Select(n => rotate.OfVector(n).Normalize()), point.Vertices.Select(v => v.Normal), new XyzComparer());
      Assert.Equal(new[] { 1.5, 1.25 }, new[] { point.Vertices[3].UV.U, point.Vertices[3].UV.V });
    }

    [Fact]
    public void ParametersBecomeMetadataWithGroupUnitAndTypeValues()
    {
      var host = new Host(UnitSystem.Metric).WithSampleModel();
      var type = host.Doc.AddElement(new Element("Basic Wall"));
      type.Parameters.Insert(new Parameter("Comments", BuiltInParameterGroup.PG_IDENTITY_DATA, "from type"));
      type.Parameters.Insert(new Parameter("Type Mark", BuiltInParameterGroup.PG_IDENTITY_DATA, "T1"));
      var wall = host.Wall;
      wall.TypeId = type.Id;
      // The instance's Comments beats the type's. Mark has no value and is left out.
      foreach (var p in new[]
      {
        new Parameter("Comments", BuiltInParameterGroup.PG_IDENTITY_DATA, "hello"),
        new Parameter("Mark", BuiltInParameterGroup.PG_IDENTITY_DATA, null),
        new Parameter("Length", BuiltInParameterGroup.PG_GEOMETRY, 10.0, SpecTypeId.Length, UnitTypeId.Millimeters),
        new Parameter("Structural Usage", BuiltInParameterGroup.PG_GRAPHICS, 3),
        new Parameter("Structural Material", BuiltInParameterGroup.PG_MATERIALS, host.Material.Id),
        new Parameter("Design Option", BuiltInParameterGroup.INVALID, ElementId.InvalidElementId)
      })
      {
        wall.Parameters.Insert(p);
      }
      // Keys take the form Group::Name, and an INVALID group drops the prefix. A length of 10 ft
      // reads 3048 with mm in the key. Ids become names, and the invalid Design Option reads Main
      // Model.
      var data = new BIMDataCollector(host.Doc).GetBIMData(wall).ToDictionary(p => p.Key, p => p.Value.Value);
      Assert.Equal(new Dictionary<string, object>
      {
        ["Element ID"] = wall.Id.ToString(),
        ["Identity Data::Comments"] = "hello",
        ["Geometry::Length (mm)"] = "3048",
        ["Graphics::Structural Usage"] = "3",
        ["Materials::Structural Material"] = "Concrete",
        ["Design Option"] = "Main Model",
        ["Identity Data::Type Mark"] = "T1"
      }, data);
    }

    [Fact]
    public void IntegerAndYesNoParametersAreExportedWithoutUnits()
    {
      var host = new Host().WithSampleModel();
      host.Wall.Parameters.Insert(new Parameter("Count", BuiltInParameterGroup.PG_CONSTRAINTS, 4, SpecTypeId.Int.Integer));
      host.Wall.Parameters.Insert(new Parameter("Room Bounding", BuiltInParameterGroup.PG_CONSTRAINTS, 1, SpecTypeId.Boolean.YesNo));
      Assert.Null(Export(host, p => { }));
      var metadata = Nodes().Single(n => (string)n["name"] == "Wall 1")["metadata"];
      // Integer and yes/no values carry no unit in either the key or the value.
      Assert.Equal(new[] { "4", "1" }, new[] { "Constraints::Count", "Constraints::Room Bounding" }.Select(k => (string)metadata[k]));
    }

    [Fact]
    public void ALoadedLinkGetsItsOwnNodeBesideTheHostElements()
    {
      var host = new Host().WithSampleModel();
      var linked = host.NewDocument("/models/Linked.rvt");
      // A level at elevation 0 in the linked document.
      Box(linked, "Beam", linked.AddElement(new Level("Link Level", 0)).Id, XYZ.Zero, new XYZ(1, 1, 1));
      var type = host.Doc.AddElement(new RevitLinkType("Linked.rvt", linked));
      // The link is moved 100 ft along X, so the beam's least x is 30.48 m.
      host.Doc.AddElement(new RevitLinkInstance(type, Transform.CreateTranslation(new XYZ(100, 0, 0))));
      // A link type without a document gets no node.
      host.Doc.AddElement(new RevitLinkType("Unloaded.rvt", null));
      Assert.Null(Export(host, p => { }));
      var nodes = Nodes();
      // The link's node sits under the root beside the host's Sample node and is named from its
      // file, without the extension.
      Assert.Equal(new[] { "Sample", "Sample", "Level 1", "Walls", "Wall 1", "Link - Linked", "Link Level", "Generic Models", "Beam" }, nodes.Select(n => (string)n["name"]));
      Assert.Equal(new[] { -1, 0, 1, 2, 3, 0, 5, 6, 7 }, nodes.Select(n => (int)n["parent"]));
      Assert.Equal(30.48, nodes[8]["geometry"]["vertices"].Values<double>().Where((x, i) => i % 3 == 0).Min(), 6);
    }

    [Fact]
    public void RPCNormalsTurnWithThePointsIntoProjectCoordinates()
    {
      var host = new Host().WithSampleModel();
      // Points are written in project coordinates, turned back by this quarter turn about Z.
      host.Doc.ActiveProjectLocation.SetTotalTransform(Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2));
      var upright = new Mesh(new[] { XYZ.Zero, XYZ.BasisX, XYZ.BasisZ }, new[] { 0, 1, 2 });
      host.Doc.AddElement(new Element("Person") { Category = new Category(BuiltInCategory.OST_Entourage, "Entourage", CategoryType.Model), IsRPC = true, Geometry = new GeometryElement(new[] { upright }) });
      Assert.Null(Export(host, p => { }));

      // The triangle faces -Y; turned back a quarter about Z with its points, it faces -X.
      var person = Nodes().Single(n => (string)n["name"] == "Person")["geometry"];
      // The point (1,0,0) ft lands on (0,-1,0) ft.
      Assert.Equal(new[] { 0, -0.3048, 0 }, person["vertices"].Values<double>().Skip(3).Take(3).Select(x => Math.Round(x, 6)));
      Assert.Equal(new double[] { -1, 0, 0, -1, 0, 0, -1, 0, 0 }, person["normals"].Values<double>().Select(x => Math.Round(x, 6)));
    }

    [Fact]
    public void CancelDuringTheExportAndANon3DViewWriteNoFile()
    {
      var host = new Host().WithSampleModel();
      var progress = new List<float>();
      // Cancelling at the first report, 0, ends the export with an error and writes no file.
      var error = Export(host, p => { progress.Add(p); host.Manager.CancelExport(); });
      Assert.IsType<RepoWebClientException>(error);
      Assert.Equal("Exporting was cancelled by the user", error.Message);
      Assert.Equal(new[] { 0f }, progress);
      Assert.False(File.Exists(Path));

      // With a plan active, there is no 3D view to export.
      host.Activate(host.Plan);
      error = Export(host, progress.Add);
      Assert.IsType<RepoWebClientException>(error);
      Assert.Equal("Active 3D View not found", error.Message);
      Assert.False(File.Exists(Path));
    }

    [Fact]
    public void LevelsOfDetailReachTheViewNode()
    {
      var host = new Host().WithSampleModel();
      var reached = Enum.GetValues(typeof(Utility.LevelOfDetail)).Cast<Utility.LevelOfDetail>()
        .Select(lod => Export(host, p => { }, null, lod) ?? (object)host.View3D.ExportedLevelOfDetail);
      // The level the view recorded for each enum value, in declaration order.
      Assert.Equal(new object[] { 1, 4, 7, 9, 11, 15 }, reached);
    }

    private class XyzComparer : IEqualityComparer<XYZ>
    {
      public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b);
      /// <summary>
      /// Approximate equality cannot be hashed consistently, so a constant hash sends every pair to
      /// Equals.
      /// </summary>
      public int GetHashCode(XYZ p) => 0;
    }

    /// <summary>A context that keeps the polymeshes the exporter hands over.</summary>
    private class Polymeshes : IExportContext
    {
      internal List<PolymeshTopology> Meshes { get; } = new List<PolymeshTopology>();
      public bool Start() => true;
      public void Finish() { }
      public bool IsCanceled() => false;
      /// <summary>
      /// Proceed is returned everywhere so that each polymesh in the view reaches OnPolymesh.
      /// </summary>
      public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Proceed;
      public void OnElementEnd(ElementId elementId) { }
      public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
      public void OnFaceEnd(FaceNode node) { }
      public RenderNodeAction OnInstanceBegin(InstanceNode node) => RenderNodeAction.Proceed;
      public void OnInstanceEnd(InstanceNode node) { }
      public void OnLight(LightNode node) { }
      public RenderNodeAction OnLinkBegin(LinkNode node) => RenderNodeAction.Proceed;
      public void OnLinkEnd(LinkNode node) { }
      public void OnMaterial(MaterialNode node) { }
      public void OnPolymesh(PolymeshTopology node) => Meshes.Add(node);
      public void OnRPC(RPCNode node) { }
      public RenderNodeAction OnViewBegin(ViewNode node) => RenderNodeAction.Proceed;
      public void OnViewEnd(ElementId elementId) { }
    }
  }
}
