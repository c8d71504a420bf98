using System.Collections.Generic;
using Primitive = RepoFileExporter.dataStructures.Geometry.Primitive;

namespace repoInterface
{
  /// <summary>
  /// A mesh of triangles or line segments with one material, ready to be written to the export
  /// file. Normals and uvs may be null.
  /// </summary>
  public class Geometry
  {
    private Geometry(Primitive primitive, List<double> vertices, List<uint> faces, List<float> normals, List<float> uvs, int materialIndex)
    {
      this.Primitive = primitive;
      this.Vertices = vertices;
      this.Faces = faces;
      this.Normals = normals;
      this.Uvs = uvs;
      this.MaterialIndex = materialIndex;
    }

    public Primitive Primitive { get; }

    public int MaterialIndex { get; }

    public List<double> Vertices { get; }

    public List<uint> Faces { get; }

    public List<float> Normals { get; }

    public List<float> Uvs { get; }

    public static Geometry CreateTriangulatedGeometry(List<double> vertices, List<uint> faces, List<float> normals, List<float> uvs, int materialIndex)
    {
      return new Geometry(Primitive.Triangles, vertices, faces, normals, uvs, materialIndex);
    }

    public static Geometry CreateLineGeometry(List<double> vertices, List<uint> faces, int materialIndex)
    {
      return new Geometry(Primitive.Lines, vertices, faces, null, null, materialIndex);
    }
  }
}
