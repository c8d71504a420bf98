namespace RepoFileExporter.dataStructures
{
  /// <summary>
  /// A metadata value of a node, written as it is into the export file.
  /// </summary>
  public class RepoVariant
  {
    private RepoVariant(object value)
    {
      this.Value = value;
    }

    public object Value { get; }

    public static RepoVariant String(string value)
    {
      return new RepoVariant(value);
    }
  }
}
