namespace repoInterface
{
  /// <summary>
  /// Length unit of the model, as reported to and requested by the panel.
  /// </summary>
  public enum Units
  {
    None,
    Unknown,
    Millimeters,
    Centimeters,
    Decimeters,
    Meters,
    Feet
  }
}
