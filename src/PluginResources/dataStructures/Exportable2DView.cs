namespace PluginResources.dataStructures
{
  /// <summary>
  /// A printable 2D view that can be added to an export, named by its element id.
  /// </summary>
  public class Exportable2DView
  {
    public Exportable2DView(int id, string name, string viewTypeName)
    {
      this.Id = id;
      this.Name = name;
      this.ViewTypeName = viewTypeName;
    }

    public int Id { get; }

    public string Name { get; }

    public string ViewTypeName { get; }
  }
}
