using System.Collections.Generic;

namespace repoInterface.dataTypes.customTickets
{
  /// <summary>
  /// Camera of a ticket viewpoint. type is "perspective" or "orthographic"; size is the
  /// orthographic half-height.
  /// </summary>
  public class Camera
  {
    public string type { get; set; }

    public List<double> position { get; set; }

    public List<double> up { get; set; }

    public List<double> forward { get; set; }

    public double size { get; set; }
  }
}
