/*
 * Collects nodes, materials and textures as anonymous objects in three lists and serializes all
 * three with Json.NET into one file. Each Add appends to its list and returns the new zero-based
 * index, which callers use as a parent, material or texture reference. Indices passed in are
 * written as given, without checks. ExportToFile must come last, because it writes only what has
 * been added up to then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RepoFileExporter.dataStructures;
using Geometry = repoInterface.Geometry;
using Primitive = RepoFileExporter.dataStructures.Geometry.Primitive;

namespace RepoFileExporter
{
  /// <summary>
  /// Keeps nodes, materials and textures in lists and writes them as one UTF-8 JSON document
  /// with "nodes", "materials" and "textures". Whatever a caller passes as null is written as null.
  /// </summary>
  public class BIMDataExporter : AbstractDataExporter
  {
    private readonly List<object> nodes = new List<object>();
    private readonly List<object> materials = new List<object>();
    private readonly List<object> textures = new List<object>();

    public override int AddNode(string name, int parentIndex, List<double> transformation = null, Geometry geometry = null, Dictionary<string, RepoVariant> parameters = null)
    {
      // Any primitive other than Lines is written as "triangles". Metadata maps each key to its
      // variant's Value, so a null variant gives null.
      this.nodes.Add(new
      {
        name,
        parent = parentIndex,
        transformation,
        geometry = geometry is null ? null : new
        {
          primitive = geometry.Primitive == Primitive.Lines ? "lines" : "triangles",
          material = geometry.MaterialIndex,
          vertices = geometry.Vertices,
          faces = geometry.Faces,
          normals = geometry.Normals,
          uvs = geometry.Uvs
        },
        metadata = parameters?.ToDictionary(p => p.Key, p => p.Value?.Value)
      });
      // The first node returns 0, the second 1, and so on.
      return this.nodes.Count - 1;
    }

    public override int AddMaterial(List<float> diffuse, List<float> specular, List<float> emissive, List<float> ambient, float transparency, float shininess, int textureIndex, int lineWeight)
    {
      this.materials.Add(new
      {
        diffuse,
        specular,
        emissive,
        ambient,
        transparency,
        shininess,
        texture = textureIndex,
        lineWeight
      });
      return this.materials.Count - 1;
    }

    public override int AddTexture(string name, byte[] data, int width, int height)
    {
      this.textures.Add(new
      {
        name,
        width,
        height,
        data = data is null ? null : Convert.ToBase64String(data)
      });
      return this.textures.Count - 1;
    }

    public override void ExportToFile(string destPath)
    {
      var document = new
      {
        nodes = this.nodes,
        materials = this.materials,
        textures = this.textures
      };
      // UTF8Encoding(false) writes no byte order mark, and WriteAllText replaces any existing
      // file.
      File.WriteAllText(destPath, JsonConvert.SerializeObject(document), new UTF8Encoding(false));
    }
  }
}
