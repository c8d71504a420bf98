using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RepoFileExporter;
using RepoFileExporter.dataStructures;
using TordaTro.Exporter.Collectors;
using TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials;
using TordaTro.Exporter.Converters;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Utils;
using TordaTro.Exporter.Wrappers;
using Xunit;
using Face = TordaTro.Exporter.DataStructures.Face;
using Primitive = RepoFileExporter.dataStructures.Geometry.Primitive;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  public class ExporterRuleTests
  {
    private static readonly Category Walls = new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model);

    [Fact]
    public void NodeTreeGoesRootLevelCategoryElementWithDefaultLayerSuffixesAndOneChildPerMesh()
    {
      var doc = new Host().NewDocument("Tree.rvt");
      var level = doc.AddElement(new Level("Level 1", 0));
      var exporter = new BIMDataExporter();
      var collector = new NodesFromDocumentCollector(exporter, doc, Units.Meters, exporter.AddNode("Tree", -1));
      var parameters = new Dictionary<string, RepoVariant> { ["Mark"] = RepoVariant.String("A") };
      collector.ProcessElement(new Element("Wall") { Category = Walls, LevelId = level.Id }, new GeometryWrapper(Triangle(0)), null);
      var twoMeshes = new GeometryWrapper(Triangle(0));
      twoMeshes.AddMeshWrapper(Triangle(1));
      collector.ProcessElement(new Element("Wall") { Category = Walls, LevelId = level.Id }, twoMeshes, parameters);
      collector.ProcessElement(new Element("Wall") { Category = Walls }, new GeometryWrapper(), null);
      var path = Path.GetTempFileName();
      exporter.ExportToFile(path);
      var nodes = (JArray)JObject.Parse(File.ReadAllText(path))["nodes"];
      File.Delete(path);

      // Names are unique across the export: repeats get _2, _3, even under another parent. A
      // one-mesh element carries its geometry itself. A two-mesh element gets one unnamed child
      // per mesh. An element with no level goes under "Layer Default" at the root.
      Assert.Equal(new[] { "Tree<-1", "Level 1<0", "Walls<1", "Wall<2", "Wall_2<2", "<4", "<4", "Layer Default<0", "Walls<7", "Wall_3<8" },
        nodes.Select(n => n["name"] + "<" + n["parent"]));
      // The triangle's second vertex is BasisX, 1 ft, written as 0.3048 m.
      Assert.Equal(new[] { 0.3048, 0, 0 }, nodes[3]["geometry"]["vertices"].Values<double>().Skip(3).Take(3));
      // With more than one mesh, the element node has no geometry of its own.
      Assert.Equal(JTokenType.Null, nodes[4]["geometry"].Type);
      Assert.Equal(new[] { 0, 1 }, new[] { 5, 6 }.Select(i => (int)nodes[i]["geometry"]["material"]));
      // The parameters are checked on the second mesh child.
      Assert.Equal("A", (string)nodes[6]["metadata"]["Mark"]);
      // An element with no meshes still gets a node, with null geometry.
      Assert.Equal(JTokenType.Null, nodes[9]["geometry"].Type);
    }

    [Fact]
    public void LineClippingCutsCrossingSegmentsAtTheBoxFaceAndDropsOutsideOnes()
    {
      // Min and Max are in the box's own frame; the translation puts the box at x 100..110 in the
      // model.
      var box = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(10, 10, 10), Transform = Transform.CreateTranslation(new XYZ(100, 0, 0)) };
      var mesh = new MeshWrapper(0, Primitive.Lines);
      var ends = new[] { new XYZ(101, 1, 1), new XYZ(109, 1, 1), new XYZ(105, 5, 5), new XYZ(115, 5, 5), new XYZ(95, 5, 5), new XYZ(105, 5, 2), new XYZ(120, 0, 0), new XYZ(130, 0, 0),
        new XYZ(95, 8, 8), new XYZ(115, 8, 8), new XYZ(105, 2, 2), new XYZ(115, 2, 2), new XYZ(105, 4, 2) };
      mesh.Vertices.AddRange(ends.Select(p => new Vertex(p)));
      for (var i = 0; i + 1 < ends.Length; i += 2)
      {
        mesh.Faces.Add(new Face(i, i + 1));
      }
      // A polyline's next segment shares the outside end (115, 2, 2).
      mesh.Faces.Add(new Face(11, 12));
      GeometryUtils.ClipLinesMeshWrapper(box, mesh, false);

      // An end outside the box moves to where the segment meets the box face. For example, (95, 5,
      // 5)-(105, 5, 2) meets x = 100 halfway, so z = 5 - 1.5 = 3.5. Segments wholly outside are
      // dropped, and kept segments keep their direction.
      Assert.Equal(new[] { "(101, 1, 1)-(109, 1, 1)", "(105, 5, 5)-(110, 5, 5)", "(100, 5, 3.5)-(105, 5, 2)", "(100, 8, 8)-(110, 8, 8)", "(105, 2, 2)-(110, 2, 2)", "(110, 3, 2)-(105, 4, 2)" },
        mesh.Faces.Select(f => Text(mesh.Vertices[f.Index0].Position) + "-" + Text(mesh.Vertices[f.Index1].Position)));
    }

    [Fact]
    public void A2DElementComingFirstFromALinkGetsItsViewsNodeUnderTheLinkNode()
    {
      var host = new Host();
      var plan = host.Doc.AddElement(new ViewPlan("Level 1", ViewType.FloorPlan, host.Doc.AddElement(new Level("Level 1", 0))));
      var exporter = new BIMDataExporter();
      var collector = new TotalNodesCollector(exporter, Units.Feet);
      collector.AddRootNode(host.Doc);
      collector.AddLinkDocument(host.NewDocument("Linked.rvt"));
      var annotations = new ElementWrapper("Annotations");
      annotations.GeometryWrapper.AddMeshWrapper(Triangle(0));
      collector.Process2DElement(annotations, plan, annotations.GeometryWrapper);
      var path = Path.GetTempFileName();
      exporter.ExportToFile(path);
      var nodes = (JArray)JObject.Parse(File.ReadAllText(path))["nodes"];
      File.Delete(path);

      // The plan is in the host document but goes under the link node, as the link was the last
      // document added. Unlike 3D, a single-mesh 2D element still gets an unnamed mesh child.
      Assert.Equal(new[] { "Sample<-1", "Link - Linked<0", "2D Views<1", "FloorPlan<2", "Level 1<3", "Annotations<4", "<5" }, nodes.Select(n => n["name"] + "<" + n["parent"]));
    }

    [Fact]
    public void ATransformedTextNoteKeepsItsOwnDirectionsTurnedByTheTransform()
    {
      var note = new TextNote("Hi", new XYZ(1, -2, 4), XYZ.BasisX, XYZ.BasisZ, 0.01, 1);
      var converter = new TextConverter();
      var mesh = converter.GetGeometryFromTextNode(new TextNode(note), Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2));

      // Turned a quarter about Z, the note's upright plane y = -2 becomes x = 2; only the plane is
      // checked, as Mono lays a private font's line out at a stray offset now and then.
      Assert.All(mesh.Vertices, v => Assert.Equal(2, v.Position.X, 9));
      // The note reads along X with up along Z, so its lines span height.
      Assert.True(mesh.Vertices.Max(v => v.Position.Z) - mesh.Vertices.Min(v => v.Position.Z) > 0.01);
    }

    [Fact]
    public void OverridesTakeElementOverFilterOverCategoryAndEachHalftoneLayerLightensOneStep()
    {
      var doc = new Host().NewDocument("Overrides.rvt");
      var solid = doc.AddElement(new FillPatternElement("<Solid fill>", new FillPattern(true))).Id;
      var elements = new[] { "A", "B", "C" }.Select(n => doc.AddElement(new Element(n) { Category = Walls })).ToArray();
      // The filter takes walls A and B but not C.
      var filter = doc.AddElement(new ParameterFilterElement("Not C", new[] { Walls.Id }, new ElementFilter(e => e.Name != "C")));
      var view = doc.AddElement(new View3D("{3D}"));
      OverrideGraphicSettings Paint(byte r, byte g, byte b) =>
        new OverrideGraphicSettings().SetSurfaceForegroundPatternId(solid).SetSurfaceForegroundPatternColor(new Color(r, g, b)).SetHalftone(true);
      view.SetCategoryOverrides(Walls.Id, Paint(0, 0, 255));
      view.AddFilter(filter.Id);
      view.SetFilterOverrides(filter.Id, Paint(0, 255, 0));
      view.SetElementOverrides(elements[0].Id, Paint(255, 0, 0));
      var collector = new OverriddenMaterialsCollector(view, doc);

      // A gets element, filter and category overrides, B gets filter and category, and C gets only
      // category. The topmost colour wins. Each halftone layer moves a channel halfway to 255: 0 →
      // 127 → 191 → 223.
      Assert.Equal(new[] { "255,223,223", "191,255,191", "127,127,255" }, elements.Select(e =>
      {
        var c = collector.GetOverriddenMaterialWrapper(e).OverriddenColor;
        return $"{c.Red},{c.Green},{c.Blue}";
      }));
    }

    /// <summary>
    /// Unit right triangle in the XY plane, vertices (0,0,0), (1,0,0) and (0,1,0), with the given
    /// material.
    /// </summary>
    private static MeshWrapper Triangle(int material)
    {
      var mesh = new MeshWrapper(material);
      mesh.Vertices.AddRange(new[] { XYZ.Zero, XYZ.BasisX, XYZ.BasisY }.Select(p => new Vertex(p)));
      mesh.Faces.Add(new Face(0, 1, 2));
      return mesh;
    }

    /// <summary>
    /// At most three decimals, so rounding noise from clipping doesn't show.
    /// </summary>
    private static string Text(XYZ p) => $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})";
  }
}
