/*
 * Loads the add-in named in the manifest beside the executable, starts it, and reads the manager
 * it publishes. It then builds a small document with a wall, a 3D view and a floor plan, and
 * exercises the manager one operation at a time. Each operation is a call with callbacks followed
 * by Idle, which runs the add-in's queued external events, so results are read only after Idle
 * returns. The steps share the static uiApp and the document, so elements added by one step are
 * seen by every later step.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using repoInterface;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
  /// <summary>
  /// The short example: does Revit's part with the stand-in (loads the add-in from its manifest,
  /// builds a small model, runs the idle loop), then calls each job once in place of the panel.
  /// </summary>
  internal static class Program
  {
    /// <summary>
    /// Set once in Main before any use, then shared by Idle and the Show methods.
    /// </summary>
    private static UIApplication uiApp;

    private static int Main()
    {
      var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
      // The manifest is read from the executable's own folder. Its AddIn element names the
      // assembly file, which is combined with that folder, and the class to create.
      var manifest = XDocument.Load(Path.Combine(folder, "TordaTro.addin")).Root.Element("AddIn");
      var assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.Element("Assembly").Value));
      var appType = assembly.GetType(manifest.Element("FullClassName").Value);
      var app = (IExternalApplication)Activator.CreateInstance(appType);

      var application = new Application("2023");
      uiApp = new UIApplication(application);
      var controlled = new UIControlledApplication(uiApp);
      Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
      // InteractionManager is static, hence the null target. App sets it in OnStartup, so this
      // read must come after that call or it yields null.
      var manager = (IProgramInteractionManager)appType.GetProperty("InteractionManager").GetValue(null);

      var doc = new Document(application, "/models/Sample.rvt");
      doc.SetUnits(new Autodesk.Revit.DB.Units(UnitSystem.Metric));
      // ColorHelper.GeneratePinOGS looks for a solid-fill FillPatternElement; without this one,
      // pins would get their colours but no surface pattern.
      doc.AddElement(new FillPatternElement("<Solid fill>", new FillPattern(true)));
      var level = doc.AddElement(new Level("Level 1", 0));
      var material = doc.AddElement(new Material("Concrete") { Color = new Color(200, 100, 50) });
      var wall = doc.AddElement(new Element("Wall 1")
      {
        Category = new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model),
        LevelId = level.Id,
        Geometry = new GeometryElement(new[] { Box(XYZ.Zero, new XYZ(10, 1, 8), material.Id) })
      });
      var view3D = doc.AddElement(new View3D("{3D}"));
      // The eye (-20, -20, 20) is -20 times the forward direction (1, 1, -1), so the camera looks
      // at the origin where the wall starts. Up (1, 1, 2) dotted with forward gives 1 + 1 - 2 = 0,
      // so the two are perpendicular.
      view3D.SetOrientation(new ViewOrientation3D(new XYZ(-20, -20, 20), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize()));
      var plan = doc.AddElement(new ViewPlan("Level 1", ViewType.FloorPlan, level));
      uiApp.ActivateView(view3D);
      uiApp.ActiveUIDocument.OpenUIView(new UIView(view3D.Id, new Autodesk.Revit.DB.Rectangle(0, 0, 320, 240), new XYZ(-5, -5, 0), new XYZ(5, 5, 0)));
      Idle();

      Console.WriteLine("HostName: " + manager.HostName);
      Console.WriteLine("GetProjectUnits: " + manager.GetProjectUnits());
      Console.WriteLine("SupportsPins: " + manager.SupportsPins);
      Console.WriteLine("CanOverrideMaterial: " + manager.CanOverrideMaterial);
      Console.WriteLine("CanExportTextures: " + manager.CanExportTextures);

      // AddModelLine runs before ShowExport so that the export includes the dashed line, and
      // Show2DViews adds its elements only after that first export.
      ShowScreenshot(manager);
      AddModelLine(doc);
      ShowExport(manager);
      ShowViewpoints(manager);
      ShowPickPoint(manager, wall);
      Show2DViews(manager, doc, plan);
      ShowPins(manager);
      Console.WriteLine("OnShutdown: " + app.OnShutdown(controlled));
      return 0;
    }

    /// <summary>
    /// Revit's idle loop: runs the external events the add-in raised.
    /// </summary>
    private static void Idle() => uiApp.Idle();

    private static Mesh Box(XYZ min, XYZ max, ElementId material)
    {
      var v = new System.Collections.Generic.List<XYZ>();
      for (var i = 0; i < 8; i++)
      {
        // Bit 0 of i picks X, bit 1 picks Y and bit 2 picks Z, each between min and max; for
        // example, i = 5 (binary 101) gives (max.X, min.Y, max.Z).
        v.Add(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
      }
      // The 36 entries make 12 triangles, and each entry is an index into v, so every value lies
      // between 0 and 7.
      var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
      return new Mesh(v, t) { MaterialElementId = material };
    }

    /// <summary>
    /// Screenshot: a PNG of the 3D view's window, saved in the temp folder.
    /// </summary>
    private static void ShowScreenshot(IProgramInteractionManager manager)
    {
      // path is set only by the callback, which runs during Idle, so it must not be read before
      // Idle returns.
      string path = null;
      manager.GetScreenshot(p => path = p);
      Idle();
      // Disposing the image releases the handle that FromFile holds on the PNG.
      using (var image = System.Drawing.Image.FromFile(path))
      {
        Console.WriteLine("GetScreenshot: " + path + " (" + image.Width + " x " + image.Height + ")");
      }
    }

    /// <summary>
    /// Adds a blue dashed model line, which the export shows as a lines mesh with its own material.
    /// </summary>
    private static void AddModelLine(Document doc)
    {
      var dash = doc.AddElement(new LinePatternElement("Dash", new LinePattern(new[] { new LinePatternSegment(LinePatternSegmentType.Dash, 0.01), new LinePatternSegment(LinePatternSegmentType.Space, 0.01) })));
      var lines = new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model) { LineColor = new Color(0, 0, 255) };
      // The dash pattern is set for Projection, the same style type as the GraphicsStyle created
      // next, and both the curve and the ModelLine point at that style.
      lines.SetLinePatternId(dash.Id, GraphicsStyleType.Projection);
      var style = doc.AddElement(new GraphicsStyle(lines, GraphicsStyleType.Projection));
      var line = Line.CreateBound(new XYZ(0, -2, 0), new XYZ(10, -2, 0));
      line.GraphicsStyleId = style.Id;
      doc.AddElement(new ModelLine(line) { Name = "Model Line", Category = lines, LineStyle = style });
    }

    /// <summary>
    /// Exports the model with its active 3D view to a temporary file and prints what the file holds.
    /// </summary>
    private static void ShowExport(IProgramInteractionManager manager)
    {
      var path = Path.Combine(Path.GetTempPath(), "TordaTro-export.json");
      // Meters, no textures, High detail and an empty 2D view list, so only the 3D model is
      // exported.
      var options = new PluginResources.dataStructures.ExportOptions(path, repoInterface.Units.Meters, false,
        PluginResources.Utility.LevelOfDetail.High, new System.Collections.Generic.List<PluginResources.dataStructures.Exportable2DView>());
      // The progress callback keeps only the latest value, which the completion line prints when
      // error is null.
      var progress = 0f;
      manager.ExportToFile(options, p => progress = p, m => Console.WriteLine("ExportToFile progress: " + m),
        (results, error) => Console.WriteLine("ExportToFile: " + (error?.Message ?? "done, progress " + progress)));
      Idle();
      var file = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
      var nodes = (Newtonsoft.Json.Linq.JArray)file["nodes"];
      // BIMDataExporter writes geometry as JSON null for nodes without it, and a null token has no
      // values, so this counts only nodes that carry geometry.
      Console.WriteLine($"ExportToFile: {path}: {nodes.Count} nodes, {((Newtonsoft.Json.Linq.JArray)file["materials"]).Count} materials, "
        + $"{System.Linq.Enumerable.Count(nodes, n => n["geometry"].HasValues)} geometries");
    }

    /// <summary>Saves the 3D view's camera, moves to another one with two clipping planes, saves again.</summary>
    private static void ShowViewpoints(IProgramInteractionManager manager)
    {
      var units = manager.GetProjectUnits();
      // F prints a null list as "-" and each value with at most three decimals, so 1.23456 becomes
      // 1.235 and 2.5 stays 2.5.
      string F(System.Collections.Generic.IEnumerable<double> v) => v == null ? "-" : "(" + string.Join(", ", System.Linq.Enumerable.Select(v, d => d.ToString("0.###"))) + ")";
      void Save(string label)
      {
        manager.SaveViewPoint(units, vp => Console.WriteLine(label + ": " + (vp.IsPerspective ? "perspective" : "orthographic") +
          " position " + F(vp.position) + " view_dir " + F(vp.view_dir) + " up " + F(vp.up) + " right " + F(vp.right) +
          " orthographicSize " + vp.orthographicSize.ToString("0.###") + " clippingPlanes " +
          (vp.clippingPlanes == null ? "none" : string.Join(" ", System.Linq.Enumerable.Select(vp.clippingPlanes, c => F(c.normal) + " " + c.distance.ToString("0.###") + " " + c.clipDirection)))));
        Idle();
      }
      Save("SaveViewPoint");
      System.Collections.Generic.List<double> L(params double[] v) => new System.Collections.Generic.List<double>(v);
      var clips = new System.Collections.Generic.List<Clip>
      {
        new Clip { normal = L(0, 1, 0), distance = -2000, clipDirection = 1 },
        new Clip { normal = L(1, 0, 0), distance = -1000, clipDirection = -1 }
      };
      // In panel axes y is up. By the inverse of XYZHelper's mapping, forward (0, 0, -1) becomes
      // Revit (0, 1, 0) and up (0, 1, 0) becomes Revit (0, 0, 1), a level look along +Y, leaving
      // aside any project location transform.
      var camera = new repoInterface.dataTypes.customTickets.Camera { type = "perspective", position = L(1500, 1200, 4500), up = L(0, 1, 0), forward = L(0, 0, -1) };
      // The same units are passed as for the saves, so the values before and after the move
      // compare directly.
      manager.MoveViewpoint(new repoInterface.dataTypes.customTickets.View { camera = camera, clippingPlanes = clips }, units);
      Idle();
      Save("SaveViewPoint after MoveViewpoint");
    }

    /// <summary>Queues a click on the wall's front face and one on the wall, then picks a point.</summary>
    private static void ShowPickPoint(IProgramInteractionManager manager, Element wall)
    {
      // The quad covers the box's y = 0 side, x from 0 to 10 and z from 0 to 8. Its normal -Y
      // points away from the wall, which spans y from 0 to 1.
      var face = new PlanarFace(new Mesh(new[] { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 0, 8), new XYZ(0, 0, 8) }, new[] { 0, 1, 2, 0, 2, 3 }), -XYZ.BasisY, XYZ.Zero);
      // Both picks are queued before PickPoint and Idle, so the selection already holds them when
      // the add-in's pick runs; (3, 0.5, 2) lies halfway through the wall's thickness.
      uiApp.ActiveUIDocument.Selection.QueueObjectPick(new Reference(wall, face));
      uiApp.ActiveUIDocument.Selection.QueuePointPick(new XYZ(3, 0.5, 2));
      manager.PickPoint(manager.GetProjectUnits(), prompt => Console.WriteLine("PickPoint prompt: " + prompt),
        () => Console.WriteLine("PickPoint: cancelled"),
        p => Console.WriteLine("PickPoint: (" + string.Join(", ", p.ConvertAll(d => d.ToString("0.###"))) + ")"));
      Idle();
    }
    /// Lists the 2D views, then exports the model with them (the floor plan gets a model line
    /// crossing its crop box, a detail line and a text note) and prints the file's 2D nodes.
    /// </summary>
    private static void Show2DViews(IProgramInteractionManager manager, Document doc, ViewPlan plan)
    {
      var annotation = new Category(BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", CategoryType.Annotation);
      // The crop box spans x from -1 to 12 and y from -1 to 3. The model line below starts at x =
      // -5, outside the box, and ends at x = 10, inside it, while the detail line at y = -0.5 and
      // the note at (1, 2.5) lie wholly inside.
      plan.CropBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(12, 3, 1) };
      doc.AddElement(new ModelLine(Line.CreateBound(new XYZ(-5, 2, 0), new XYZ(10, 2, 0))) { Category = new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model), LevelId = plan.GenLevel.Id });
      doc.AddElement(new DetailCurve(Line.CreateBound(new XYZ(0, -0.5, 0), new XYZ(10, -0.5, 0))) { Category = annotation, OwnerViewId = plan.Id });
      doc.AddElement(new TextNote("Hall", new XYZ(1, 2.5, 0), XYZ.BasisX, XYZ.BasisY, 0.01, 1) { Category = annotation, OwnerViewId = plan.Id });
      // The list returned here is passed unchanged into the export options.
      var views = manager.GetExportable2DViews();
      views.ForEach(v => Console.WriteLine($"GetExportable2DViews: {v.Id} {v.Name} ({v.ViewTypeName})"));
      var path = Path.Combine(Path.GetTempPath(), "Sample2D.json");
      manager.ExportToFile(new PluginResources.dataStructures.ExportOptions(path, repoInterface.Units.Meters, false, PluginResources.Utility.LevelOfDetail.High, views),
        p => { }, m => { }, (r, e) => Console.WriteLine("ExportToFile: " + (e?.Message ?? "wrote " + path)));
      Idle();
      var nodes = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))["nodes"];
      // Follows parent indices up to a negative parent; a node named B whose parent 0 is a root
      // named A gives "/A/B".
      string PathOf(int i) => i < 0 ? "" : PathOf((int)nodes[i]["parent"]) + "/" + nodes[i]["name"];
      for (var i = 0; i < nodes.Count; i++)
      {
        var g = nodes[i]["geometry"];
        var v = g.HasValues ? (Newtonsoft.Json.Linq.JArray)g["vertices"] : null;
        // Matches the 2D Views node and every node below it, since each descendant's path contains
        // that text.
        if (PathOf(i).Contains("/2D Views"))
        {
          // The vertex list is flat, with three values per vertex, so 6 values print as 2
          // vertices. faces is printed as an index count, and v[0] to v[2] form the first vertex.
          Console.WriteLine("  " + PathOf(i) + (v == null ? "" : $": {g["primitive"]}, {v.Count / 3} vertices, {((Newtonsoft.Json.Linq.JArray)g["faces"]).Count} indices, first vertex ({v[0]}, {v[1]}, {v[2]})"));
        }
      }
    }

    /// <summary>
    /// Adds two pins of different colours (position in metres, y up), selects one, removes all,
    /// printing each pin's Revit position (feet) and override colour as read from the model.
    /// </summary>
    private static void ShowPins(IProgramInteractionManager manager)
    {
      var doc = uiApp.ActiveUIDocument.Document;
      // Both pins share position (1, 2, 3) and differ only in colour; only red has selection
      // callbacks.
      var pins = new System.Collections.Generic.List<repoInterface.dataTypes.customTickets.AddPinRequest>
      {
        new repoInterface.dataTypes.customTickets.AddPinRequest { pinName = "red", position = new System.Collections.Generic.List<double> { 1, 2, 3 }, color = System.Windows.Media.Color.FromRgb(255, 0, 0),
          OnElementSelected = () => Console.WriteLine("Selected: red"), OnElementUnselected = () => Console.WriteLine("Unselected: red") },
        new repoInterface.dataTypes.customTickets.AddPinRequest { pinName = "blue", position = new System.Collections.Generic.List<double> { 1, 2, 3 }, color = System.Windows.Media.Color.FromRgb(0, 0, 255) }
      };
      manager.AddPins(pins, repoInterface.Units.Meters, () => Console.WriteLine("AddPins: complete"));
      Idle();
      foreach (var pin in System.Linq.Enumerable.OfType<FamilyInstance>(new FilteredElementCollector(doc)))
      {
        // ColorHelper.GeneratePinOGS sets this colour, so it shows the override that each pin
        // received.
        var c = doc.ActiveView.GetElementOverrides(pin.Id).SurfaceForegroundPatternColor;
        // If placement inverts XYZHelper's mapping with no project location transform, (1, 2, 3) m
        // becomes Revit (1, -3, 2) m; dividing by 0.3048 gives (3.2808, -9.8425, 6.5617) ft.
        Console.WriteLine($"Pin {pin.Id}: at ({pin.Point.X:F4}, {pin.Point.Y:F4}, {pin.Point.Z:F4}) ft, colour ({c.Red}, {c.Green}, {c.Blue})");
      }
      manager.SelectPin("red");
      Idle();
      Console.WriteLine("Revit selection: " + string.Join(", ", uiApp.ActiveUIDocument.Selection.GetElementIds()));
      manager.RemoveAllPins(() => Console.WriteLine("RemoveAllPins: complete"));
      Idle();
      Console.WriteLine("Pins left: " + System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<FamilyInstance>(new FilteredElementCollector(doc))));
    }
  }
}
