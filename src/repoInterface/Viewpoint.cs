using System.Collections.Generic;

namespace repoInterface
{
  /// <summary>
  /// Camera and section box of the active 3D view, in the panel's axes and units.
  /// </summary>
  public class Viewpoint
  {
    public List<double> position { get; set; }

    public List<double> up { get; set; }

    public List<double> right { get; set; }

    public List<double> view_dir { get; set; }

    public bool IsPerspective { get; set; }

    /// <summary>
    /// Null when the view has no active section box.
    /// </summary>
    public List<Clip> clippingPlanes { get; set; }

    public double orthographicSize { get; set; }
  }
}
