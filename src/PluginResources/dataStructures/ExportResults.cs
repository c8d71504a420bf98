namespace PluginResources.dataStructures
{
  /// <summary>
  /// Result of an export; the host always reports it as null.
  /// </summary>
  public class ExportResults
  {
  }
}
