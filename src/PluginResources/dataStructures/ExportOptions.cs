using System.Collections.Generic;
using Units = repoInterface.Units;

namespace PluginResources.dataStructures
{
  /// <summary>
  /// What the panel asks to export: destination file, units, textures, level of detail and the 2D
  /// views to add.
  /// </summary>
  public class ExportOptions
  {
    public ExportOptions(string destPath, Units units, bool exportTextures, Utility.LevelOfDetail levelOfDetail, List<Exportable2DView> exportable2DViews)
    {
      this.DestPath = destPath;
      this.Units = units;
      this.ExportTextures = exportTextures;
      this.LevelOfDetail = levelOfDetail;
      this.Exportable2DViews = exportable2DViews;
    }

    public string DestPath { get; }

    public Units Units { get; }

    public bool ExportTextures { get; }

    public List<Exportable2DView> Exportable2DViews { get; }

    public Utility.LevelOfDetail LevelOfDetail { get; }

    /// <summary>
    /// Set by the host from the active view's display style just before the export starts.
    /// </summary>
    public bool CanOverrideMaterial { get; set; }
  }
}
