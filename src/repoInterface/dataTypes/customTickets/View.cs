using System.Collections.Generic;

namespace repoInterface.dataTypes.customTickets
{
  /// <summary>
  /// A viewpoint stored with a ticket: its camera and, if any, its clipping planes.
  /// </summary>
  public class View
  {
    public Camera camera { get; set; }

    public List<Clip> clippingPlanes { get; set; }
  }
}
