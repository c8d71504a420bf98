/*
 * Holds one material's vertices and faces plus a primitive type, and flattens them into the lists
 * a Geometry is built from. Triangle meshes pass vertices, faces, normals, UVs and the material
 * index. Line meshes pass only vertices, faces and the material index. Vertices are converted to
 * the destination units as they are flattened.
 */
using repoInterface;
using RepoFileExporter.dataStructures;
using TordaTro.Exporter.DataStructures;
using System.Collections.Generic;
using System.Linq;
using Primitive = RepoFileExporter.dataStructures.Geometry.Primitive;

namespace TordaTro.Exporter.Wrappers
{
    internal class MeshWrapper
    {
        /// <summary>
        /// Starts with empty lists that callers fill in place; the list properties themselves
        /// cannot be replaced.
        /// </summary>
        public MeshWrapper(int materialIndex, Primitive type = Primitive.Triangles)
        {
            Vertices = new List<Vertex>();
            Faces = new List<Face>();
            MaterialIndex = materialIndex;
            Type = type;
        }

        // Material used by all those faces. It will be used to grey them among other stuff.
        public int MaterialIndex { get; }

        // The vertex that compose our geometry.
        public List<Vertex> Vertices { get; }

        // The faces (or triangles) that compose our mesh. Their indexes refer to the vertices.
        public List<Face> Faces { get; }

        // define whether we are dealing with a line or a triangle mesh
        public Primitive Type { get; }

        #region Conversion methods

        // Notes: all faces share the same material.
        public Geometry ConvertToGeometry(Units destUnits)
        {
            if (Type == Primitive.Triangles)
            {
                List<double> vertices = Get3DRepoVertices(destUnits);
                List<float> normals = Get3DRepoNormals();
                // Normals are dropped when the flattened normal list and the flattened vertex list
                // differ in length.
                if (normals != null && vertices.Count != normals.Count)
                {
                    normals = null;
                }

                return Geometry.CreateTriangulatedGeometry(vertices, Get3DRepoFaces(), normals,
                    Get3DRepoUVCoordinates(), MaterialIndex);
            }

            // Any type other than Triangles is exported as lines.
            return Geometry.CreateLineGeometry(Get3DRepoVertices(destUnits), Get3DRepoFaces(), MaterialIndex);
        }

        private List<double> Get3DRepoVertices(Units destUnits)
        {
            var result = new List<double>();
            foreach (Vertex vertex in Vertices)
            {
                result.AddRange(vertex.Get3DRepoVertex(destUnits));
            }

            return result;
        }

        private List<uint> Get3DRepoFaces()
        {
            var result = new List<uint>();
            foreach (Face face in Faces)
            {
                result.AddRange(face.Get3DRepoFace());
            }
            return result;
        }

        private List<float> Get3DRepoNormals()
        {
            var result = new List<float>();
            foreach (Vertex vertex in Vertices)
            {
                result.AddRange(vertex.Get3DRepoNormal());
            }

            // Null rather than empty when no vertex yields a normal.
            return result.Count == 0 ? null : result;
        }

        private List<float> Get3DRepoUVCoordinates()
        {
            List<float> result = null;
            // Once any vertex has UV coordinates, the UV of every vertex is appended, which keeps
            // the list aligned with the vertex order; otherwise the result stays null.
            if (Vertices.Any(v => v.IsUVCoordinatePresent))
            {
                var uvCoordinates = new List<float>();
                foreach (Vertex vertex in Vertices)
                {
                    uvCoordinates.AddRange(vertex.Get3DRepoUV());
                }

                result = uvCoordinates;
            }

            return result;
        }

        #endregion
    }
}
