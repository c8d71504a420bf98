namespace RepoFileExporter.dataStructures.Geometry
{
  /// <summary>
  /// Whether a geometry is made of triangles or of line segments.
  /// </summary>
  public enum Primitive
  {
    Triangles = 0,
    Lines = 1
  }
}
