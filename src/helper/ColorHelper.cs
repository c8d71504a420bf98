using System.Linq;
using Autodesk.Revit.DB;

namespace TordaTro.helper
{
  /// <summary>
  /// Graphic overrides that paint a pin in its colour.
  /// </summary>
  public static class ColorHelper
  {
    /// <summary>
    /// Solid-fill surface foreground pattern and projection lines in the given colour. Without a
    /// solid fill pattern in the document, only the colours are set.
    /// </summary>
    public static OverrideGraphicSettings GeneratePinOGS(System.Windows.Media.Color color, Document doc)
    {
      var ogs = new OverrideGraphicSettings();
      var fill = new FilteredElementCollector(doc)
        .OfClass(typeof(FillPatternElement))
        .Cast<FillPatternElement>()
        .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
      if (fill != null)
      {
        ogs.SetSurfaceForegroundPatternId(fill.Id);
      }
      ogs.SetSurfaceForegroundPatternVisible(true);
      var revitColor = new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
      ogs.SetSurfaceForegroundPatternColor(revitColor);
      ogs.SetProjectionLineColor(revitColor);
      return ogs;
    }
  }
}
