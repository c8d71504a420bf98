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
        v.Add(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
      }
      var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
      return new Mesh(v, t) { MaterialElementId = material };
    }

    /// <summary>
    /// Adds two pins of different colours (position in metres, y up), selects one, removes all,
    /// printing each pin's Revit position (feet) and override colour as read from the model.
    /// </summary>
    private static void ShowPins(IProgramInteractionManager manager)
    {
      var doc = uiApp.ActiveUIDocument.Document;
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
        var c = doc.ActiveView.GetElementOverrides(pin.Id).SurfaceForegroundPatternColor;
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
