// Stand-in for Revit's API (Autodesk.Revit.DB.Visual rendering assets); it is not Revit. The schema
// constants hold the property names that rendering assets use.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
  public enum AssetPropertyType { Unknown, Boolean, Enumeration, Integer, Float, Double1, Double2, Double3, Double4, Double44, String, Time, Distance, Asset, Reference, Longlong, ULonglong, Properties }

  public class AssetProperty
  {
    private readonly List<AssetProperty> connected = new List<AssetProperty>();
    /// <summary>
    /// Public constructors let tests build properties directly; Revit gives these classes no public
    /// constructors, so its assets are read from documents or edited in an
    /// AppearanceAssetEditScope.
    /// </summary>
    public AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }
    public string Name { get; }
    public AssetPropertyType Type { get; }
    public int NumberOfConnectedProperties => connected.Count;
    public AssetProperty GetConnectedProperty(int index) => connected[index];
    public IList<AssetProperty> GetAllConnectedProperties() => connected.ToList();
    /// <summary>
    /// Attaches a ready-made asset; Revit's AddConnectedAsset instead takes a schema id and creates
    /// the connected asset itself.
    /// </summary>
    public void AddConnectedAsset(AssetProperty asset) => connected.Add(asset);
  }

  /// <summary>A set of properties; its Name is the schema's name, e.g. "GenericSchema".</summary>
  public class Asset : AssetProperty
  {
    private readonly List<AssetProperty> properties;
    public Asset(string name, params AssetProperty[] properties) : base(name, AssetPropertyType.Asset) { this.properties = properties.ToList(); }
    public int Size => properties.Count;
    public AssetProperty this[int index] => properties[index];
    public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);
  }

  public class AssetPropertyString : AssetProperty
  {
    public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.String) { Value = value; }
    public string Value { get; }
  }

  public class AssetPropertyInteger : AssetProperty
  {
    public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.Integer) { Value = value; }
    public int Value { get; }
  }

  public class AssetPropertyReference : AssetProperty
  {
    public AssetPropertyReference(string name) : base(name, AssetPropertyType.Reference) { }
  }

  public class AssetPropertyDouble : AssetProperty
  {
    public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.Double1) { Value = value; }
    public double Value { get; }
  }

  public class AssetPropertyDistance : AssetProperty
  {
    private readonly ForgeTypeId unit;
    public AssetPropertyDistance(string name, double value, ForgeTypeId unit) : base(name, AssetPropertyType.Distance) { Value = value; this.unit = unit; }
    public double Value { get; }
    public ForgeTypeId GetUnitTypeId() => unit;
  }

  public static class BumpMap { public static string BumpmapBitmap => "bumpmap_Bitmap"; }
  public static class Ceramic { public static string CeramicColor => "ceramic_color"; }
  public static class Checker { public static string CheckerColor1 => "checker_color1"; }
  public static class Concrete { public static string ConcreteColor => "concrete_color"; }
  public static class Generic { public static string GenericDiffuse => "generic_diffuse"; }
  public static class Glazing { public static string GlazingTransmittanceColor => "glazing_transmittance_color"; }
  public static class Gradient { public static string GradientColor => "gradient_color"; }
  public static class Hardwood { public static string HardwoodColor => "hardwood_color"; }
  public static class Marble { public static string MarbleColor1 => "marble_color1"; }
  public static class MasonryCMU { public static string MasonryCMUColor => "masonrycmu_color"; }
  public static class Metal { public static string MetalColor => "metal_color"; }
  public static class MetallicPaint { public static string MetallicpaintBaseColor => "metallicpaint_base_color"; }
  public static class Mirror { public static string MirrorTintcolor => "mirror_tintcolor"; }
  public static class Noise { public static string NoiseColor1 => "noise_color1"; }
  public static class PlasticVinyl { public static string PlasticvinylColor => "plasticvinyl_color"; }
  public static class SolidGlass { public static string SolidglassTransmittanceCustomColor => "solidglass_transmittance_custom_color"; }
  public static class Speckle { public static string SpeckleColor1 => "speckle_color1"; }
  public static class Stone { public static string StoneColor => "stone_color"; }
  public static class Tile { public static string TileBrickColor => "tile_brick_color"; }
  public static class WallPaint { public static string WallpaintColor => "wallpaint_color"; }
  public static class Water { public static string CommonTintColor => "common_Tint_color"; }
  public static class Wave { public static string WaveColor1 => "wave_color1"; }
  public static class Wood { public static string WoodColor1 => "wood_color1"; }
  public static class AdvancedLayered { public static string LayeredDiffuse => "layered_diffuse"; }
  public static class AdvancedMetal { public static string SurfaceAlbedo => "surface_albedo"; }
  public static class AdvancedOpaque { public static string SurfaceAlbedo => "surface_albedo"; }
  public static class AdvancedTransparent { public static string SurfaceAlbedo => "surface_albedo"; }
  public static class AdvancedWood { public static string WoodEarlyColor => "wood_early_color"; }

  public static class UnifiedBitmap
  {
    public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
    public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
    public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
    public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
    public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";
    public static string TextureWAngle => "texture_WAngle";
  }
}
