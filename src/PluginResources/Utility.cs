using Units = repoInterface.Units;

namespace PluginResources
{
  /// <summary>
  /// Unit conversion to and from Revit's internal feet, error dialogs, and the level-of-detail
  /// choices.
  /// </summary>
  public static class Utility
  {
    public enum LevelOfDetail
    {
      Low,
      Medium,
      MediumFine,
      MediumHigh,
      High,
      VeryHigh
    }

    /// <summary>
    /// How many of the unit make one foot (1 ft = 0.3048 m); None and Unknown give 1, so values
    /// pass unchanged.
    /// </summary>
    private static double UnitsPerFoot(Units units)
    {
      switch (units)
      {
        case Units.Millimeters:
          return 304.8;
        case Units.Centimeters:
          return 30.48;
        case Units.Decimeters:
          return 3.048;
        case Units.Meters:
          return 0.3048;
        default:
          return 1.0;
      }
    }

    public static double ToFoot(Units units, double value)
    {
      return value / UnitsPerFoot(units);
    }

    public static double FromFoot(Units units, double value)
    {
      return value * UnitsPerFoot(units);
    }

    public static void ShowError(string message, string caption = "Error")
    {
      Autodesk.Revit.UI.TaskDialog.Show(caption, message);
    }
  }
}
