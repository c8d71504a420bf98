using System;

namespace repoInterface
{
  /// <summary>
  /// Carries the document's new length unit.
  /// </summary>
  public class ProjectUnitsChangedEventArgs : EventArgs
  {
    public ProjectUnitsChangedEventArgs(Units units)
    {
      this.Units = units;
    }

    public Units Units { get; }
  }
}
