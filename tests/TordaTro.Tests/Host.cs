using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PluginResources;
using PluginResources.dataStructures;
using repoInterface;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Units = repoInterface.Units;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaTro.Tests
{
  /// <summary>
  /// Plays Revit's part for a test: starts the add-in through App, builds a small model and pumps
  /// the idle loop.
  /// </summary>
  internal class Host
  {
    internal Host(UnitSystem units = UnitSystem.Imperial)
    {
      this.Application = new Application("2023");
      this.UIApp = new UIApplication(this.Application);
      this.Controlled = new UIControlledApplication(this.UIApp);
      this.App = new App();
      Assert.Equal(Result.Succeeded, this.App.OnStartup(this.Controlled));
      this.Manager = TordaTro.App.InteractionManager;
      this.Doc = this.NewDocument("Sample.rvt", units);
    }

    internal Application Application { get; }
    internal UIApplication UIApp { get; }
    internal UIControlledApplication Controlled { get; }
    internal App App { get; }
    internal IProgramInteractionManager Manager { get; }
    internal Document Doc { get; }
    internal UIDocument UIDoc => this.UIApp.ActiveUIDocument;
    internal Level Level { get; private set; }
    internal Material Material { get; private set; }
    internal Element Wall { get; private set; }
    internal View3D View3D { get; private set; }
    internal ViewPlan Plan { get; private set; }

    internal Document NewDocument(string path, UnitSystem units = UnitSystem.Imperial)
    {
      var doc = new Document(this.Application, path);
      doc.SetUnits(new Autodesk.Revit.DB.Units(units));
      return doc;
    }

    /// <summary>
    /// A level, a material, a 10 x 1 x 8 ft wall-like box with a solid fill pattern, a 3D view
    /// and a floor plan; the 3D view is activated.
    /// </summary>
    internal Host WithSampleModel(bool activate = true)
    {
      var doc = this.Doc;
      doc.AddElement(new FillPatternElement("<Solid fill>", new FillPattern(true)));
      this.Level = doc.AddElement(new Level("Level 1", 0));
      this.Material = doc.AddElement(new Material("Concrete") { Color = new Color(200, 100, 50) });
      this.Wall = doc.AddElement(new Element("Wall 1")
      {
        Category = new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model),
        LevelId = this.Level.Id,
        Geometry = new GeometryElement(new[] { Box(XYZ.Zero, new XYZ(10, 1, 8), this.Material.Id) })
      });
      this.View3D = doc.AddElement(new View3D("{3D}"));
      this.View3D.SetOrientation(new ViewOrientation3D(new XYZ(-20, -20, 20), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize()));
      this.View3D.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
      this.Plan = doc.AddElement(new ViewPlan("Level 1", ViewType.FloorPlan, this.Level));
      if (activate)
      {
        this.Activate(this.View3D);
        this.UIDoc.OpenUIView(new UIView(this.View3D.Id, new Rectangle(0, 0, 64, 48), new XYZ(-5, -5, 0), new XYZ(5, 5, 0)));
      }
      return this;
    }

    internal void Activate(View view)
    {
      this.UIApp.ActivateView(view);
      this.UIApp.Idle();
    }

    internal int Idle() => this.UIApp.Idle();

    /// <summary>
    /// Exports through the panel's interface, runs the idle loop and gives the error the callback
    /// got, or an error saying that no callback came.
    /// </summary>
    internal Exception Export(string path, Units units, bool textures = false, Utility.LevelOfDetail lod = Utility.LevelOfDetail.High,
      List<Exportable2DView> views = null, Action<float> progress = null, Action<string> message = null)
    {
      Exception error = new Exception("no callback");
      this.Manager.ExportToFile(new ExportOptions(path, units, textures, lod, views ?? new List<Exportable2DView>()),
        progress ?? (p => { }), message ?? (m => { }), (r, e) => error = e);
      this.Idle();
      return error;
    }

    /// <summary>
    /// A box mesh of 12 triangles from min to max.
    /// </summary>
    internal static Mesh Box(XYZ min, XYZ max, ElementId material)
    {
      var v = new List<XYZ>();
      for (var i = 0; i < 8; i++)
      {
        v.Add(new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
      }
      var t = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
      return new Mesh(v, t) { MaterialElementId = material };
    }
  }
}
