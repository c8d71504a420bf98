namespace RepoFileExporter.dataStructures.Geometry
{
  /// <summary>
  /// Whether a geometry is made of triangles or of line segments.
  /// </summary>
  public enum Primitive
  {
    // The source files use each of these spellings, so they are aliases of two values.
    Triangle = 0,
    Triangles = 0,
    TRIANGLES = 0,
    Line = 1,
    Lines = 1,
    LINES = 1
  }
}
