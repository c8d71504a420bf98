namespace repoInterface
{
  /// <summary>
  /// A clash of a clash report. Clash sync is not offered, so it has no members.
  /// </summary>
  public class Clash
  {
  }
}
