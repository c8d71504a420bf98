/*
 * Tests the 2D export of views through a test Host: which views are offered for export, and how
 * model lines, detail curves, filled faces, text and nested instance geometry end up in the
 * exported JSON. Each test adds elements to a sample model and exports chosen views with the
 * helper Export. It then walks the node tree by name with Geometries, down the path 2D Views, view
 * type, view name, then Model Geometry or Annotations. Coordinates are exported in feet, so
 * expected values match the numbers used to build the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using PluginResources;
using PluginResources.dataStructures;
using Xunit;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  public class Export2DTests
  {
    /// <summary>
    /// Elements given Annotation are owned by a view through OwnerViewId and are expected under
    /// Annotations; ModelLines elements sit on a level and are expected under Model Geometry.
    /// </summary>
    private static readonly Category Annotation = new Category(BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", CategoryType.Annotation);
    private static readonly Category ModelLines = new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model);

    [Fact]
    public void ExportToFileAddsTheChosenFloorPlanWithItsModelLinesAndAnnotations()
    {
      var host = new Host().WithSampleModel();
      var doc = host.Doc;
      // The crop spans x -1..12 and y -1..3, so the model line at y 2 and the detail curve at y
      // -0.5 both lie inside it.
      host.Plan.CropBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(12, 3, 1) };
      doc.AddElement(new ModelLine(Line.CreateBound(new XYZ(0, 2, 0), new XYZ(10, 2, 0))) { Category = ModelLines, LevelId = host.Level.Id });
      doc.AddElement(new DetailCurve(Line.CreateBound(new XYZ(0, -0.5, 0), new XYZ(10, -0.5, 0))) { Category = Annotation, OwnerViewId = host.Plan.Id });
      // Two triangles, (0,1,2) and (0,2,3), over a unit square; the triangles geometry is expected
      // to keep these indices unchanged.
      var square = new Mesh(new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0) }, new[] { 0, 1, 2, 0, 2, 3 });
      doc.AddElement(new Element("Region") { Category = Annotation, OwnerViewId = host.Plan.Id, Geometry = new GeometryElement(new[] { new PlanarFace(square, XYZ.BasisZ, XYZ.Zero) }) });
      doc.AddElement(new TextNote("Hi", new XYZ(1, 1, 0), XYZ.BasisX, XYZ.BasisY, 0.01, 1) { Category = Annotation, OwnerViewId = host.Plan.Id });

      var views = host.Manager.GetExportable2DViews();
      // The sample model offers a single exportable view, its Level 1 floor plan.
      Assert.Equal("Level 1 Floor Plan", string.Join("|", views.Select(v => v.Name + " " + v.ViewTypeName)));
      var nodes = Export(host, views);

      var model = Geometries(nodes, "2D Views", "FloorPlan", "Level 1", "Model Geometry");
      // Units.Feet leaves model coordinates as they are, so the model line comes out exactly as
      // drawn.
      Assert.Equal(new double[] { 0, 2, 0, 10, 2, 0 }, model.Single()["vertices"].ToObject<double[]>());
      var annotations = Geometries(nodes, "2D Views", "FloorPlan", "Level 1", "Annotations");
      // Annotations hold one lines geometry, for the detail curve followed by the text's strokes,
      // and one triangles geometry for the square.
      Assert.Equal(new[] { "lines", "triangles" }, annotations.Select(g => (string)g["primitive"]));
      Assert.Equal(new double[] { 0, -0.5, 0, 10, -0.5, 0 }, annotations[0]["vertices"].ToObject<double[]>().Take(6));
      // The detail curve alone would give two face indices; more than two means the text's strokes
      // were appended after it.
      Assert.True(annotations[0]["faces"].Count() > 2);
      Assert.Equal(new double[] { 0, 1, 2, 0, 2, 3 }, annotations[1]["faces"].ToObject<double[]>());
    }

    [Fact]
    public void Exportable2DViewsAreThePrintableViewsOfTheSupportedTypes()
    {
      var host = new Host();
      // Without the sample model nothing is exportable.
      Assert.Empty(host.Manager.GetExportable2DViews());
      host.WithSampleModel();
      var types = new[] { ViewType.Section, ViewType.Detail, ViewType.Elevation, ViewType.AreaPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.DraftingView, ViewType.Legend, ViewType.DrawingSheet, ViewType.Schedule };
      foreach (var type in types)
      {
        host.Doc.AddElement(new View(type.ToString(), type));
      }
      var unprintable = host.Doc.AddElement(new ViewPlan("Unprintable", ViewType.FloorPlan, host.Level) { CanBePrinted = false });

      // Of the added views, only Section, Detail, Elevation, AreaPlan, CeilingPlan and
      // EngineeringPlan are expected back, in the order added; drafting views, legends, sheets,
      // schedules and the floor plan that cannot be printed are left out.
      var views = host.Manager.GetExportable2DViews();
      Assert.Equal("Level 1:Floor Plan|Section:Section View|Detail:Detail View|Elevation:Elevation|AreaPlan:Area Plan|CeilingPlan:Ceiling Plan|EngineeringPlan:Engineering Plan",
        string.Join("|", views.Select(v => v.Name + ":" + v.ViewTypeName)));
      // Exportable2DView.Id holds the integer value of the view's element id, and the sample plan
      // comes first.
      Assert.Equal(host.Plan.Id.IntegerValue, views[0].Id);
    }

    [Fact]
    public void PlanLinesAreClippedFlattenedToTheLevelAndSectionTextLiesInTheNotesPlane()
    {
      var host = new Host().WithSampleModel();
      var doc = host.Doc;
      // Level 2 stands at elevation 3 while the lines are drawn at z 4, so every exported point
      // should drop to z 3.
      var level = doc.AddElement(new Level("Level 2", 3));
      var plan = doc.AddElement(new ViewPlan("Level 2", ViewType.FloorPlan, level) { CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -10), Max = new XYZ(10, 10, 10) } });
      Line Flat(double x0, double y0, double x1, double y1) => Line.CreateBound(new XYZ(x0, y0, 4), new XYZ(x1, y1, 4));
      // Runs from x -5 to 5 at y 5; clipped at the crop's x 0 and flattened, it should give
      // (0,5,3)-(5,5,3).
      doc.AddElement(new ModelLine(Flat(-5, 5, 5, 5)) { Category = ModelLines, LevelId = level.Id });
      // At y 20 it lies outside the crop's y 0..10, so it is expected to vanish.
      doc.AddElement(new ModelLine(Flat(5, 20, 8, 20)) { Category = ModelLines, LevelId = level.Id });
      // The spline is expected as two segments, (1,1)-(2,2) and (2,2)-(3,1), each holding its own
      // copy of the shared point; hence six points and faces 0..5 taken in pairs.
      doc.AddElement(new ModelCurve(new NurbSpline(new[] { new XYZ(1, 1, 4), new XYZ(2, 2, 4), new XYZ(3, 1, 4) })) { Category = ModelLines, LevelId = level.Id });
      var views = new Category(BuiltInCategory.OST_Views, "Views", CategoryType.AnalyticalModel);
      // This detail curve is in the Views category, yet it is still expected under Annotations. It
      // should be flattened to z 3 but not clipped: its end at x -5 lies outside the crop and
      // stays.
      doc.AddElement(new DetailCurve(Flat(-5, 8, 5, 8)) { Category = views, OwnerViewId = plan.Id });

      // The section's crop frame keeps x as x, takes world z as its up and -y as its depth axis,
      // and puts its origin on the plane y -2.
      var crop = Transform.Identity;
      crop.BasisY = XYZ.BasisZ;
      crop.BasisZ = -XYZ.BasisY;
      crop.Origin = new XYZ(0, -2, 0);
      var section = doc.AddElement(new View("Section 1", ViewType.Section) { ViewDirection = -XYZ.BasisY, CropBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -10), Max = new XYZ(12, 10, 0), Transform = crop } });
      // The text sits at y -2 and is written in the x-z plane, so every stroke point should have y
      // -2.
      doc.AddElement(new TextNote("Hi", new XYZ(1, -2, 4), XYZ.BasisX, XYZ.BasisZ, 0.01, 1) { Category = Annotation, OwnerViewId = section.Id });

      var nodes = Export(host, new List<Exportable2DView> { new Exportable2DView(plan.Id.IntegerValue, plan.Name, "Floor Plan"), new Exportable2DView(section.Id.IntegerValue, section.Name, "Section View") });

      var model = Geometries(nodes, "2D Views", "FloorPlan", "Level 2", "Model Geometry").Single();
      Assert.Equal(new double[] { 0, 5, 3, 5, 5, 3, 1, 1, 3, 2, 2, 3, 2, 2, 3, 3, 1, 3 }, model["vertices"].ToObject<double[]>());
      Assert.Equal(new double[] { 0, 1, 2, 3, 4, 5 }, model["faces"].ToObject<double[]>());
      var annotation = Geometries(nodes, "2D Views", "FloorPlan", "Level 2", "Annotations").Single();
      Assert.Equal(new double[] { -5, 8, 3, 5, 8, 3 }, annotation["vertices"].ToObject<double[]>());

      var text = Geometries(nodes, "2D Views", "Section", "Section 1", "Annotations").Single();
      Assert.Equal("lines", (string)text["primitive"]);
      // Splits the flat vertex list into xyz triples: the value at index i goes to point i / 3.
      var points = text["vertices"].ToObject<double[]>().Select((c, i) => (c, i)).GroupBy(p => p.i / 3, p => p.c).Select(g => g.ToArray()).ToList();
      // Only the plane is checked, not where in it: Mono's libgdiplus lays a private font's line out
      // at a garbage offset now and then.
      Assert.All(points, p => Assert.Equal(-2, p[1], 9));
      // The strokes must span more than 0.01 ft in both x and z, so the text is laid out in the
      // note's plane rather than collapsed.
      Assert.True(points.Max(p => p[0]) - points.Min(p => p[0]) > 0.01 && points.Max(p => p[2]) - points.Min(p => p[2]) > 0.01);
    }

    [Fact]
    public void AnnotationFacesInNestedInstancesTakeEveryInstanceTransform()
    {
      var host = new Host().WithSampleModel();
      var triangle = new Mesh(new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 1, 0) }, new[] { 0, 1, 2 });
      var inner = new GeometryInstance(new GeometryElement(new[] { new PlanarFace(triangle, XYZ.BasisZ, XYZ.Zero) }), Transform.CreateTranslation(new XYZ(0, 5, 0)));
      // The inner instance moves by (0,5,0) and the outer one by (3,0,0); with both applied,
      // corner (1,1,0) ends at (4,6,0), as expected below.
      var outer = new GeometryInstance(new GeometryElement(new[] { inner }), Transform.CreateTranslation(new XYZ(3, 0, 0)));
      host.Doc.AddElement(new Element("Symbol") { Category = Annotation, OwnerViewId = host.Plan.Id, Geometry = new GeometryElement(new[] { outer }) });

      var nodes = Export(host, new List<Exportable2DView> { new Exportable2DView(host.Plan.Id.IntegerValue, host.Plan.Name, "Floor Plan") });

      var triangles = Geometries(nodes, "2D Views", "FloorPlan", "Level 1", "Annotations").Single();
      Assert.Equal(new double[] { 3, 5, 0, 4, 5, 0, 4, 6, 0 }, triangles["vertices"].ToObject<double[]>());
    }

    private static JArray Export(Host host, List<Exportable2DView> views)
    {
      var path = Path.GetTempFileName();
      // Collections during the export: the text font must outlive them.
      Assert.Null(host.Export(path, Units.Feet, views: views, progress: p => { GC.Collect(); GC.WaitForPendingFinalizers(); }));
      // The file is read into memory and deleted before the nodes are returned.
      var nodes = (JArray)JObject.Parse(File.ReadAllText(path))["nodes"];
      File.Delete(path);
      return nodes;
    }

    /// <summary>
    /// The geometries of the children of the node reached from the root by names; node names are
    /// made unique across the file ("Annotations", "Annotations_2"...).
    /// </summary>
    private static List<JToken> Geometries(JArray nodes, params string[] names)
    {
      // Index 0 is taken as the root. Each name moves to the single child of the current node that
      // bears that name or that name plus a suffix; Single throws when none or several match.
      var index = 0;
      foreach (var name in names)
      {
        index = nodes.IndexOf(nodes.Single(n => (int)n["parent"] == index && ((string)n["name"] == name || ((string)n["name"]).StartsWith(name + "_"))));
      }
      // The JObject indexer gives null for a child without a geometry.
      return nodes.Where(n => (int)n["parent"] == index).Select(n => n["geometry"]).ToList();
    }
  }
}
