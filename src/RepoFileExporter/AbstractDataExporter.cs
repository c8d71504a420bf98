using System.Collections.Generic;
using RepoFileExporter.dataStructures;
using Geometry = repoInterface.Geometry;

namespace RepoFileExporter
{
  /// <summary>
  /// Gathers nodes, materials and textures, then writes them to a file. Each Add returns the
  /// index of the new entry, which later entries use to refer to it.
  /// </summary>
  public abstract class AbstractDataExporter
  {
    public abstract int AddNode(string name, int parentIndex, List<double> transformation = null, Geometry geometry = null, Dictionary<string, RepoVariant> parameters = null);

    public abstract int AddMaterial(List<float> diffuse, List<float> specular, List<float> emissive, List<float> ambient, float transparency, float shininess, int textureIndex, int lineWeight);

    public abstract int AddTexture(string name, byte[] data, int width, int height);

    public abstract void ExportToFile(string destPath);
  }
}
