using repoInterface.dataTypes.customTickets;

namespace TordaTro.extensions
{
  /// <summary>
  /// Checks on ticket viewpoints before the camera is moved to them.
  /// </summary>
  public static class TicketExtensions
  {
    /// <summary>
    /// True when the view has a camera whose position, up and forward each hold three values.
    /// </summary>
    public static bool IsValid(this View v)
    {
      var camera = v?.camera;
      return camera != null &&
             camera.position?.Count == 3 &&
             camera.up?.Count == 3 &&
             camera.forward?.Count == 3;
    }

    public static bool IsPerspective(this Camera c)
    {
      return c.type == "perspective";
    }
  }
}
