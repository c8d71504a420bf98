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
    private static UIApplication uiApp;

    private static int Main()
    {
      var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
      var manifest = XDocument.Load(Path.Combine(folder, "TordaTro.addin")).Root.Element("AddIn");
      var assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.Element("Assembly").Value));
      var appType = assembly.GetType(manifest.Element("FullClassName").Value);
      var app = (IExternalApplication)Activator.CreateInstance(appType);

      var application = new Application("2023");
      uiApp = new UIApplication(application);
      var controlled = new UIControlledApplication(uiApp);
      Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
      var manager = (IProgramInteractionManager)appType.GetProperty("InteractionManager").GetValue(null);

      var doc = new Document(application, "/models/Sample.rvt");
      doc.SetUnits(new Autodesk.Revit.DB.Units(UnitSystem.Metric));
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

      Show2DViews(manager, doc, plan);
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
        v.Add(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
      }
      var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
      return new Mesh(v, t) { MaterialElementId = material };
    }

    /// <summary>
    /// Lists the 2D views, then exports the model with them (the floor plan gets a model line
    /// crossing its crop box, a detail line and a text note) and prints the file's 2D nodes.
    /// </summary>
    private static void Show2DViews(IProgramInteractionManager manager, Document doc, ViewPlan plan)
    {
      var annotation = new Category(BuiltInCategory.OST_GenericAnnotation, "Generic Annotations", CategoryType.Annotation);
      plan.CropBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(12, 3, 1) };
      doc.AddElement(new ModelLine(Line.CreateBound(new XYZ(-5, 2, 0), new XYZ(10, 2, 0))) { Category = new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model), LevelId = plan.GenLevel.Id });
      doc.AddElement(new DetailCurve(Line.CreateBound(new XYZ(0, -0.5, 0), new XYZ(10, -0.5, 0))) { Category = annotation, OwnerViewId = plan.Id });
      doc.AddElement(new TextNote("Hall", new XYZ(1, 2.5, 0), XYZ.BasisX, XYZ.BasisY, 0.01, 1) { Category = annotation, OwnerViewId = plan.Id });
      var views = manager.GetExportable2DViews();
      views.ForEach(v => Console.WriteLine($"GetExportable2DViews: {v.Id} {v.Name} ({v.ViewTypeName})"));
      var path = Path.Combine(Path.GetTempPath(), "Sample2D.json");
      manager.ExportToFile(new PluginResources.dataStructures.ExportOptions(path, repoInterface.Units.Meters, false, PluginResources.Utility.LevelOfDetail.High, views),
        p => { }, m => { }, (r, e) => Console.WriteLine("ExportToFile: " + (e?.Message ?? "wrote " + path)));
      Idle();
      var nodes = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path))["nodes"];
      string PathOf(int i) => i < 0 ? "" : PathOf((int)nodes[i]["parent"]) + "/" + nodes[i]["name"];
      for (var i = 0; i < nodes.Count; i++)
      {
        var g = nodes[i]["geometry"];
        var v = g.HasValues ? (Newtonsoft.Json.Linq.JArray)g["vertices"] : null;
        if (PathOf(i).Contains("/2D Views"))
        {
          Console.WriteLine("  " + PathOf(i) + (v == null ? "" : $": {g["primitive"]}, {v.Count / 3} vertices, {((Newtonsoft.Json.Linq.JArray)g["faces"]).Count} indices, first vertex ({v[0]}, {v[1]}, {v[2]})"));
        }
      }
    }
  }
}
