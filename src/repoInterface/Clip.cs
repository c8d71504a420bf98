using System.Collections.Generic;

namespace repoInterface
{
  /// <summary>
  /// One clipping plane: a unit normal, its distance from the origin, and the side that is cut
  /// away (-1 or 1).
  /// </summary>
  public class Clip
  {
    public int clipDirection { get; set; }

    public double distance { get; set; }

    public List<double> normal { get; set; }
  }
}
