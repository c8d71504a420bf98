/*
 * Tests the 3D export's handling of materials through a test Host. It covers how equal materials
 * merge, how invalid colours turn grey, and how view overrides, filters, halftone and display
 * style change colours. It also covers how textures, decals, RPC content and styled model curves
 * are written. Each test adds elements to a sample model and exports in meters, so a 5 ft length
 * reads 1.524. It then finds a node by name and follows its geometry's material index into the
 * materials array.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;
using PluginResources;
using PluginResources.dataStructures;
using Xunit;
using Color = Autodesk.Revit.DB.Color;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  /// <summary>The 3D export's materials, overrides, textures, decals, RPC content and model curves, through App.</summary>
  public class ExportMaterialTests
  {
    /// <summary>
    /// One folder per test run, with a unique name; the exported JSON files and generated PNGs are
    /// left in it.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tordatro-mat-" + Guid.NewGuid())).FullName;

    private static JObject Export(Host host, bool textures = false)
    {
      var path = Path.Combine(Dir, Guid.NewGuid() + ".json");
      // Meters turn feet values into values times 0.3048; the third argument switches texture
      // export on. Any non-null return fails the test.
      Assert.Null(host.Export(path, Units.Meters, textures));
      return JObject.Parse(File.ReadAllText(path));
    }

    private static Element Add(Host host, string name, GeometryObject geometry, Category category = null) =>
      host.Doc.AddElement(new Element(name) { Category = category ?? host.Wall.Category, Geometry = new GeometryElement(new[] { geometry }) });

    /// <summary>
    /// Single throws unless exactly one node has the name, so element names within a test must be
    /// unique.
    /// </summary>
    private static JToken Geometry(JObject file, string name) => file["nodes"].Single(n => (string)n["name"] == name)["geometry"];

    private static JToken MaterialOf(JObject file, string name) => file["materials"][(int)Geometry(file, name)["material"]];

    /// <summary>
    /// Rounds to 4 places so converted lengths such as 1 ft = 0.3048 m compare exactly.
    /// </summary>
    private static IEnumerable<double> First(JToken values, int count) => values.Take(count).Select(v => Math.Round((double)v, 4));

    /// <summary>The diffuse colour as 0..255 channels.</summary>
    private static int[] Rgb(JToken material) => material["diffuse"].Take(3).Select(c => (int)Math.Round((float)c * 255)).ToArray();

    private static Mesh Box(ElementId material, Color color = null, double transparency = 0)
    {
      // A unit cube at the origin; a null colour keeps the one Host.Box gave it.
      var box = Host.Box(XYZ.Zero, new XYZ(1, 1, 1), material);
      box.Color = color ?? box.Color;
      box.Transparency = transparency;
      return box;
    }

    /// <summary>
    /// Sets the foreground surface pattern and its colour; the tests chain further Set calls on the
    /// settings returned.
    /// </summary>
    private static OverrideGraphicSettings Fill(ElementId pattern, Color colour) =>
      new OverrideGraphicSettings().SetSurfaceForegroundPatternId(pattern).SetSurfaceForegroundPatternColor(colour);

    private static string Png(string name, int width, int height)
    {
      var path = Path.Combine(Dir, name);
      // The image is blank: only its size matters, since texture entries record width and height.
      using (var bitmap = new Bitmap(width, height)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
      return path;
    }

    /// <summary>
    /// A UnifiedBitmapSchema asset whose unifiedbitmap_Bitmap holds the path, followed by any
    /// texture properties given.
    /// </summary>
    private static Asset Bitmap(string path, params AssetProperty[] more) =>
      new Asset("UnifiedBitmapSchema", new AssetProperty[] { new AssetPropertyString("unifiedbitmap_Bitmap", path) }.Concat(more).ToArray());

    private static T Connect<T>(T property, Asset asset) where T : AssetProperty
    {
      // Returns the property itself, so a chain of assets can be built in one nested expression.
      property.AddConnectedAsset(asset);
      return property;
    }

    [Fact]
    public void EqualMaterialsAreWrittenOnceAndAnInvalidColourTurnsGreyWithOneWarning()
    {
      var host = new Host().WithSampleModel();
      // Transparency 30 is expected back as 0.3, and Smoothness 64 as shininess 0.5.
      host.Material.Transparency = 30;
      host.Material.Smoothness = 64;
      Add(host, "Wall 2", Box(host.Material.Id));
      // A level id is not a material, so this box falls back to its own colour and 0.4
      // transparency. It must merge with the next box, which has no material id but the same
      // colour and transparency.
      Add(host, "Not a material", Box(host.Level.Id, new Color(10, 20, 30), 0.4));
      Add(host, "No material", Box(ElementId.InvalidElementId, new Color(10, 20, 30), 0.4));
      // With an invalid colour and no usable material, a box turns grey 128. Both such boxes share
      // one material entry and cause a single warning line.
      Add(host, "Invalid 1", Box(host.Plan.Id, Color.InvalidColorValue));
      Add(host, "Invalid 2", Box(ElementId.InvalidElementId, Color.InvalidColorValue));
      // Standard error is swapped for a StringWriter during the export to catch the warning, and
      // restored afterwards.
      var error = Console.Error;
      var log = new StringWriter();
      Console.SetError(log);
      var file = Export(host);
      Console.SetError(error);

      Assert.Equal(new[] { 200, 100, 50, 10, 20, 30, 128, 128, 128 }, file["materials"].SelectMany(Rgb));
      // Three entries in all: Wall 1 and Wall 2 share the host material, and each equal pair after
      // them shares one entry.
      Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, new[] { "Wall 1", "Wall 2", "Not a material", "No material", "Invalid 1", "Invalid 2" }.Select(n => (int)Geometry(file, n)["material"]));
      Assert.Equal(new[] { 0.3, 0.5 }, new[] { "transparency", "shininess" }.Select(k => Math.Round((double)file["materials"][0][k], 3)));
      Assert.Equal(0.4, (double)file["materials"][1]["transparency"], 3);
      Assert.Single(log.ToString().Split('\n'), l => l.Contains("Failed to export some materials"));
    }

    [Fact]
    public void ElementOverridesBeatFiltersBeatCategoriesWithHalftoneStepsAndColoursOnlyWhereTheStyleAllows()
    {
      var host = new Host().WithSampleModel();
      var doc = host.Doc;
      var view = host.View3D;
      // A solid and a non-solid fill pattern; only a solid pattern's colour is expected to show.
      var solid = doc.AddElement(new FillPatternElement("Solid", new FillPattern(true))).Id;
      var hatch = doc.AddElement(new FillPatternElement("Hatch", new FillPattern(false))).Id;
      Add(host, "Wall 2", Box(host.Material.Id));
      Add(host, "Wall 3", Box(host.Material.Id));
      // The filter matches every element in the wall category except Wall 3.
      var filter = doc.AddElement(new ParameterFilterElement("Not wall 3", new[] { host.Wall.Category.Id }, new ElementFilter(e => e.Name != "Wall 3")));
      view.AddFilter(filter.Id);
      // Category override: a hatch foreground, which is not solid, so its 9,9,9 is ignored, over a
      // solid red background. Only Wall 3, outside the filter, is expected to show 255,0,0.
      view.SetCategoryOverrides(host.Wall.Category.Id, Fill(hatch, new Color(9, 9, 9)).SetSurfaceBackgroundPatternId(solid).SetSurfaceBackgroundPatternColor(new Color(255, 0, 0)));
      view.SetFilterOverrides(filter.Id, Fill(solid, new Color(0, 255, 0)).SetSurfaceBackgroundPatternId(solid).SetSurfaceBackgroundPatternColor(new Color(255, 255, 0)).SetHalftone(true));
      // The element override on Wall 1 beats the filter: its blue and 0.4 transparency win. Wall 1
      // is halftoned both by this override and by the filter it also matches.
      view.SetElementOverrides(host.Wall.Id, Fill(solid, new Color(0, 0, 255)).SetHalftone(true).SetSurfaceTransparency(40));

      var file = Export(host);
      // With two halftone steps, Wall 1's 0 channels reach 191; Wall 2, halftoned only by the
      // filter, reaches 127, and the filter's green beats the category's red.
      Assert.Equal(new[] { 191, 191, 255 }, Rgb(MaterialOf(file, "Wall 1")));
      Assert.Equal(0.4, (double)MaterialOf(file, "Wall 1")["transparency"], 3);
      Assert.Equal(new[] { 127, 255, 127 }, Rgb(MaterialOf(file, "Wall 2")));
      Assert.Equal(new[] { 255, 0, 0 }, Rgb(MaterialOf(file, "Wall 3")));

      // In Realistic style the override colours are expected to give way to the material's own
      // 200,100,50, while the 0.4 transparency override stays.
      view.DisplayStyle = DisplayStyle.Realistic;
      var t = new Transaction(doc);
      t.Start("Realistic");
      t.Commit();
      file = Export(host);
      Assert.Equal(new[] { 200, 100, 50 }, Rgb(MaterialOf(file, "Wall 1")));
      Assert.Equal(0.4, (double)MaterialOf(file, "Wall 1")["transparency"], 3);
    }

    [Fact]
    public void TexturesComeFromTheListedDiffuseElseTheLastBitmapOnceAFileWithTheirTransformOnTheUVs()
    {
      var host = new Host().WithSampleModel();
      var doc = host.Doc;
      var diffuse = Png("diffuse.png", 2, 2);
      var other = Png("other.png", 4, 1);
      var m = UnitTypeId.Meters;
      // Generic appearance: a bump map pointing to other.png, and the diffuse property pointing to
      // a bitmap whose path lists two files. That bitmap has 2 ft tiles (0.6096 m), a 1 ft offset
      // (0.3048 m) and a 90 degree turn.
      var generic = doc.AddElement(new AppearanceAssetElement("Generic", new Asset("GenericSchema",
        Connect(new AssetPropertyReference("generic_bump_map"), Bitmap(other)),
        Connect(new AssetPropertyReference("generic_diffuse"), Bitmap(diffuse + "|" + other,
          new AssetPropertyDistance("texture_RealWorldScaleX", 0.6096, m), new AssetPropertyDistance("texture_RealWorldScaleY", 0.6096, m),
          new AssetPropertyDistance("texture_RealWorldOffsetX", 0.3048, m), new AssetPropertyDistance("texture_RealWorldOffsetY", 0.3048, m),
          new AssetPropertyDouble("texture_WAngle", 90))),
        new AssetPropertyString("generic_comment", "")))).Id;
      host.Material.AppearanceAssetId = generic;
      // This hardwood appearance has no hardwood_color entry, only an imperfections bitmap, so
      // Oak's texture is expected to come from that bitmap, other.png.
      var wood = doc.AddElement(new AppearanceAssetElement("Wood", new Asset("HardwoodSchema",
        Connect(new AssetPropertyReference("hardwood_imperfections"), Bitmap(other)), new AssetPropertyString("hardwood_comment", ""))));
      var woodMaterial = doc.AddElement(new Material("Oak") { AppearanceAssetId = wood.Id });
      // Brick shares the generic appearance, so it should reuse texture 0 rather than add a file.
      var brick = doc.AddElement(new Material("Brick") { Color = new Color(90, 30, 20), AppearanceAssetId = generic });
      // No appearance asset, so the expected texture index is -1.
      var plain = doc.AddElement(new Material("Plain"));
      Add(host, "Oak", Box(woodMaterial.Id));
      Add(host, "Brick", Box(brick.Id));
      // The same 60 override is expected as 0.6 transparency on untextured Plain but 0 on textured
      // Wall 1.
      var seeThrough = new OverrideGraphicSettings().SetSurfaceTransparency(60);
      host.View3D.SetElementOverrides(Add(host, "Plain", Box(plain.Id)).Id, seeThrough);
      host.View3D.SetElementOverrides(host.Wall.Id, seeThrough);

      var file = Export(host, true);
      var textures = file["textures"];
      // Each file appears once: diffuse.png, the first entry of the pipe-separated path, and
      // other.png, shared by the bump map and the wood.
      Assert.Equal(new[] { diffuse, other }, textures.Select(x => (string)x["name"]));
      Assert.Equal(new[] { 2, 2, 4, 1 }, textures.SelectMany(x => new[] { (int)x["width"], (int)x["height"] }));
      Assert.Equal(new[] { 0, 1, 0, -1 }, new[] { "Wall 1", "Oak", "Brick", "Plain" }.Select(n => (int)MaterialOf(file, n)["texture"]));
      Assert.Equal(0, (double)MaterialOf(file, "Wall 1")["transparency"], 3);
      Assert.Equal(0.6, (double)MaterialOf(file, "Plain")["transparency"], 3);
      // Wall 1's first points (0,0) and (10,0) ft: turned a quarter, tiles of 2 ft, offset 1 ft.
      Assert.Equal(new[] { -0.5, -0.5, -0.5, 4.5 }, First(Geometry(file, "Wall 1")["uvs"], 4));
    }

    [Fact]
    public void ADecalOnAMaterialNodeBecomesATexturedQuad()
    {
      var host = new Host().WithSampleModel();
      var image = Png("decal.png", 3, 2);
      // A 5 ft square in the plane y -1, drawn as four lines that close on each other.
      var corners = new[] { new XYZ(0, -1, 0), new XYZ(5, -1, 0), new XYZ(5, -1, 5), new XYZ(0, -1, 5) };
      var decal = host.Doc.AddElement(new Element("Decal")
      {
        Category = new Category(BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model),
        Geometry = new GeometryElement(corners.Select((p, i) => Line.CreateBound(p, corners[(i + 1) % 4])))
      });
      // The wall mesh's appearance override points at the decal element by its integer id and
      // connects this appearance, whose diffuse bitmap lists decal.png first.
      var decalAppearance = new Asset("DecalAppearance", Connect(new AssetPropertyReference("decApp_diffuse"), Bitmap(image + "|x")));
      ((Mesh)host.Wall.Geometry.Single()).AppearanceOverride = new Asset("Override",
        new AssetPropertyInteger("materialId", decal.Id.IntegerValue), Connect(new AssetPropertyReference("decal-1"), decalAppearance));

      var file = Export(host);
      var quad = Geometry(file, "Decal");
      // Two triangles over the four corners, with v flipped: the first corner, (0,-1,0), maps to
      // uv (0,1).
      Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, quad["faces"].Select(f => (int)f));
      Assert.Equal(new[] { 0, 1, 1, 1, 1, 0, 0, 0 }, quad["uvs"].Select(f => (int)f));
      // -1 ft is -0.3048 m and 5 ft is 1.524 m.
      Assert.Equal(new[] { 0, -0.3048, 0, 1.524, -0.3048, 0 }, First(quad["vertices"], 6));
      // The decal's texture is written even though this export leaves the textures flag off.
      Assert.Equal(0, (int)MaterialOf(file, "Decal")["texture"]);
      Assert.Equal(image, (string)file["textures"].Single()["name"]);
    }

    [Fact]
    public void RPCContentBecomesTrianglesFromItsGeometry()
    {
      var host = new Host().WithSampleModel();
      var entourage = new Category(BuiltInCategory.OST_Entourage, "Entourage", CategoryType.Model);
      host.Doc.AddElement(new Element("Person")
      {
        Category = entourage,
        IsRPC = true,
        Geometry = new GeometryElement(new[] { new GeometryInstance(new GeometryElement(new[] { Box(ElementId.InvalidElementId) }), Transform.CreateTranslation(new XYZ(5, 0, 0))) })
      });
      var solid = host.Doc.AddElement(new FillPatternElement("Solid", new FillPattern(true))).Id;
      host.View3D.SetCategoryOverrides(entourage.Id, Fill(solid, new Color(0, 128, 0)));

      var file = Export(host);
      var mesh = Geometry(file, "Person");
      Assert.Equal("triangles", (string)mesh["primitive"]);
      // 36 indices make 12 triangles, two per cube face.
      Assert.Equal(36, mesh["faces"].Count());
      // The cube's corner at the origin, moved by 5 ft, is 1.524 m in x.
      Assert.Equal(new[] { 1.524, 0, 0 }, First(mesh["vertices"], 3));
      Assert.Equal(new[] { 0, 128, 0 }, Rgb(MaterialOf(file, "Person")));
    }

    [Fact]
    public void AModelCurveWithADashedStyleBecomesDashedLinesScaledByTheView()
    {
      var host = new Host().WithSampleModel();
      var doc = host.Doc;
      // Dash and space are 0.01 each; below, each dash is expected to come out 1 ft long once
      // scaled by the view.
      var dash = doc.AddElement(new LinePatternElement("Dash", new LinePattern(new[] { new LinePatternSegment(LinePatternSegmentType.Dash, 0.01), new LinePatternSegment(LinePatternSegmentType.Space, 0.01) })));
      var lines = new Category(BuiltInCategory.OST_Lines, "Lines", CategoryType.Model) { LineColor = new Color(0, 0, 255) };
      lines.SetLineWeight(5, GraphicsStyleType.Projection);
      lines.SetLinePatternId(dash.Id, GraphicsStyleType.Projection);
      var style = doc.AddElement(new GraphicsStyle(lines, GraphicsStyleType.Projection));
      // Gives both the curve and the element the same projection style, which carries the
      // category's blue, weight 5 and dash pattern.
      ModelLine Curve(string name, Curve curve)
      {
        curve.GraphicsStyleId = style.Id;
        return doc.AddElement(new ModelLine(curve) { Name = name, Category = lines, LineStyle = style });
      }
      Curve("Line", Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
      // Radius 10/π over half a turn makes the arc 10 ft long, like the line, so it should yield
      // the same total dash length.
      var arc = Curve("Arc", Arc.Create(XYZ.Zero, 10 / Math.PI, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
      // For the arc only, red and weight 9 replace the style's blue and 5.
      host.View3D.SetElementOverrides(arc.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)).SetProjectionLineWeight(9));

      var file = Export(host);
      double DashLength(JToken geometry)
      {
        var v = geometry["vertices"].Select(x => (double)x).ToArray();
        var f = geometry["faces"].Select(x => (int)x).ToArray();
        // Sums the length of every segment: face indices come in pairs, each index pointing at an
        // xyz triple.
        return Enumerable.Range(0, f.Length / 2).Sum(i => Math.Sqrt(Enumerable.Range(0, 3).Sum(k => Math.Pow(v[3 * f[2 * i] + k] - v[3 * f[2 * i + 1] + k], 2))));
      }
      var line = Geometry(file, "Line");
      Assert.Equal("lines", (string)line["primitive"]);
      // 10 indices make 5 dashes; their total, 1.524 m, is 5 ft, half the 10 ft line, since dash
      // and space are equal.
      Assert.Equal(10, line["faces"].Count());
      Assert.Equal(1.524, DashLength(line), 3);
      Assert.Equal(new[] { 0, 0, 255 }, Rgb(MaterialOf(file, "Line")));
      Assert.Equal(5, (int)MaterialOf(file, "Line")["lineWeight"]);
      Assert.Equal(1.524, DashLength(Geometry(file, "Arc")), 3);
      Assert.Equal(new[] { 255, 0, 0 }, Rgb(MaterialOf(file, "Arc")));
      Assert.Equal(9, (int)MaterialOf(file, "Arc")["lineWeight"]);
    }
  }
}
