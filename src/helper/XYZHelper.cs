using Autodesk.Revit.DB;
using PluginResources;
using Units = repoInterface.Units;

namespace TordaTro.helper
{
  /// <summary>
  /// Converts Revit points and directions to the panel's axes (y up) and units: the inverse of
  /// RevitInteractionManager's TransformPt and TransformVector with their (x, -z, y) swap.
  /// </summary>
  public static class XYZHelper
  {
    public static XYZ VectorTo3DRepo(XYZ vector, Document doc)
    {
      var v = doc.ActiveProjectLocation.GetTotalTransform().Inverse.OfVector(vector);
      return new XYZ(v.X, v.Z, -v.Y);
    }

    public static XYZ PointTo3DRepo(Units units, XYZ point, Document doc)
    {
      var p = doc.ActiveProjectLocation.GetTotalTransform().Inverse.OfPoint(point);
      return new XYZ(
        Utility.FromFoot(units, p.X),
        Utility.FromFoot(units, p.Z),
        Utility.FromFoot(units, -p.Y));
    }
  }
}
