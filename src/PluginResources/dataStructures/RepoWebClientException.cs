using System;

namespace PluginResources.dataStructures
{
  /// <summary>
  /// Reports a failed export to the export callback.
  /// </summary>
  public class RepoWebClientException : Exception
  {
    public RepoWebClientException(string message) : base(message)
    {
    }
  }
}
