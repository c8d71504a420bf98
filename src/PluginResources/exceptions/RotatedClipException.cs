using System;

namespace PluginResources.exceptions
{
  /// <summary>
  /// Thrown after a viewpoint is applied when some of its clipping planes were not axis-aligned.
  /// </summary>
  public class RotatedClipException : Exception
  {
    public RotatedClipException()
      : base("Clipping planes that are not axis-aligned were approximated by an axis-aligned section box.")
    {
    }
  }
}
