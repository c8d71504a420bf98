using System.Collections.Generic;
using Autodesk.Revit.DB;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Wrappers;
using Face = TordaTro.Exporter.DataStructures.Face;

namespace TordaTro.Exporter.Converters
{
    /// <summary>
    /// Appends one polymesh to a wrapper that may already hold vertices, shifting its face indices
    /// by the earlier vertex count.
    /// </summary>
    internal class PolymeshTopologyConverter
    {
        private readonly MeshWrapper meshWrapper;
        private readonly PolymeshTopology node;
        private readonly Transform geometryTransform;
        private readonly Transform textureTransform;
        private readonly int indexOffset;
        private readonly IList<XYZ> normals;
        private readonly IList<UV> uvs;
        private readonly bool areUVsCoordinatesPresent;

        public PolymeshTopologyConverter(MeshWrapper meshWrapper, PolymeshTopology node,
            Transform geometryTransform, Transform textureTransform)
        {
            this.meshWrapper = meshWrapper;
            this.node = node;
            this.geometryTransform = geometryTransform;
            this.textureTransform = textureTransform;
            // Captured before any vertex is added, so the polymesh's local indices map to wrapper
            // indices.
            indexOffset = meshWrapper.Vertices.Count;
            normals = node.GetNormals();
            uvs = node.GetUVs();
            // UVs are taken as indexed per point whenever any are present.
            areUVsCoordinatesPresent = uvs.Count != 0;
        }

        /// <summary>
        /// Retrieves the geometry information from the current <see cref="PolymeshTopology"/> and add both
        /// vertices and faces to the scene.
        /// </summary>
        public void ProcessPolymesh()
        {
            // Vertices must exist before the faces, because the faces read and may duplicate them.
            AddVerticesFromPolymesh();
            AddFacesFromPolymesh();
        }

        /// <summary>
        /// Adds the collection of vertices from the current <see cref="PolymeshTopology"/>. Depending of the 
        /// normals, the vertices that are going to be added are copies of the original collection.
        /// </summary>
        private void AddVerticesFromPolymesh()
        {
            //polymeshes always have xyz points, so we start from there.
            var points = node.GetPoints();
            //just in case that onePerFace normals exist, let's access the normal once rather than n times.
            XYZ arbitraryNormalFromFace = GetOnePerFaceNormal();

            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                Vertex vertex = new Vertex(geometryTransform.OfPoint(points[pointIndex]));
                //let's start by trying to set the normal
                SetNormal(vertex, arbitraryNormalFromFace, pointIndex);
                //then with the UV coordinate (if presented)
                SetUVCoordinate(vertex, pointIndex);

                meshWrapper.Vertices.Add(vertex);
            }
        }

        /// <summary>
        /// Gets the normal for <see cref="DistributionOfNormals.OnePerFace"/>
        /// </summary>
        /// <returns></returns>
        private XYZ GetOnePerFaceNormal()
        {
            XYZ arbitraryNormalFromFace = XYZ.Zero;

            if (node.DistributionOfNormals == DistributionOfNormals.OnePerFace)
            {
                //more than one normal means that something is wrong with the polymesh topology.
                arbitraryNormalFromFace = geometryTransform.OfVector(normals[0]).Normalize();
            }

            return arbitraryNormalFromFace;
        }

        private void SetNormal(Vertex vertex, XYZ onePerFaceNormal, int pointIndex)
        {
            switch (node.DistributionOfNormals)
            {
                //Once.
                case DistributionOfNormals.OnePerFace:

                    vertex.Normal = onePerFaceNormal;
                    break;
                //as many normals are vertices
                case DistributionOfNormals.AtEachPoint:
                    
                    // Normals are transformed by the geometry transform and then renormalised,
                    // since that transform may scale them.
                    vertex.Normal = geometryTransform.OfVector(normals[pointIndex]).Normalize();
                    break;
                    //OnEachFacet doesn't set the normal here. The normals are set per facet when the faces are added.
            }
        }

        /// <summary>
        /// For the polymesh faces, you could have Uvs. If UVs are presented, 
        /// then you have to set the texture Transform. If the texture Transform is
        /// <see cref="Transform.Identity"/>, then the coordinates will be left untouched.
        /// </summary>
        /// <param name="vertex"></param>
        /// <param name="pointIndex"></param>
        private void SetUVCoordinate(Vertex vertex, int pointIndex)
        {
            if (areUVsCoordinatesPresent)
            {
                if (!textureTransform.IsIdentity)
                {
                    // The UV is treated as a point with z = 0, so the texture transform's
                    // translation applies too.
                    XYZ applyMaterialTexture = textureTransform.OfPoint(
                        new XYZ(uvs[pointIndex].U, uvs[pointIndex].V, 0));
                    vertex.UV = new UV(applyMaterialTexture.X, applyMaterialTexture.Y);
                }
                else
                {
                    vertex.UV = uvs[pointIndex];
                }
            }
        }

        /// <summary>
        /// Adds the collection of faces from the current <see cref="PolymeshTopology"/>, and apply a vertex index 
        /// offset due to the fact that other vertex could exist in previous insertions to the scene.
        /// In case that polymesh has <see cref="DistributionOfNormals.OnEachFacet"/>, a new vertex
        /// will be created for each normal.
        /// </summary>
        private void AddFacesFromPolymesh()
        {
            var facets = node.GetFacets();

            for (int faceIndex = 0; faceIndex < facets.Count; faceIndex++)
            {
                var points = facets[faceIndex].GetVertices();

                // Indices shifted by the offset point into the wrapper's shared vertex list.
                Face face = new Face(points[0] + indexOffset, points[1] + indexOffset, points[2] + indexOffset);

                //only in case of OnEachFacet, points are duplicated as long normals are found.
                if (node.DistributionOfNormals == DistributionOfNormals.OnEachFacet)
                {
                    //since points are duplicated (maybe), we have to access the current face normal
                    //and apply it in case that the vertex is empty.
                    XYZ currentFaceNormal = geometryTransform.OfVector(normals[faceIndex]).Normalize();

                    // With OnEachFacet, a point shared by facets with their own normals is split,
                    // so each face gets its own normal.
                    face.Index0 = DuplicateVertexIfNormalExists(face.Index0, currentFaceNormal);
                    face.Index1 = DuplicateVertexIfNormalExists(face.Index1, currentFaceNormal);
                    face.Index2 = DuplicateVertexIfNormalExists(face.Index2, currentFaceNormal);
                }

                meshWrapper.Faces.Add(face);
            }
        }

        /// <summary>
        /// In the <see cref="DistributionOfNormals.OnEachFacet"/>, as multiple normals exist
        /// for each point, then a new point has to be created in order to accomodate this structure into plugin structures
        /// </summary>
        /// <param name="vertexIndex">The original vertex index in the current <see cref="PolymeshTopology"/>.</param>
        /// <param name="normal">The normal to assign</param>
        /// <returns></returns>
        private int DuplicateVertexIfNormalExists(int vertexIndex, XYZ normal)
        {
            int newIndex = 0;
            // The first facet claims a point's empty normal; later facets get a copy, even when
            // their normal is the same.
            if (meshWrapper.Vertices[vertexIndex].Normal == null)
            {
                meshWrapper.Vertices[vertexIndex].Normal = normal;
                newIndex = vertexIndex;
            }
            else
            {
                Vertex duplicatedVertex = meshWrapper.Vertices[vertexIndex].Copy();
                duplicatedVertex.Normal = normal;
                meshWrapper.Vertices.Add(duplicatedVertex);
                newIndex = meshWrapper.Vertices.Count - 1;
            }

            return newIndex;
        }
    }
}
