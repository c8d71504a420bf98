using Autodesk.Revit.DB;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Wrappers;

namespace TordaTro.Exporter.Converters
{
    /// <summary>
    /// Converts RPC elements to <see cref="MeshWrapper"/>
    /// </summary>
    internal class RPCConverter
    {
        private readonly View3D activeView;
        private readonly Transform projectTransformInverse;

        public RPCConverter(View3D activeView, Transform projectTransformInverse)
        {
            this.activeView = activeView;
            this.projectTransformInverse = projectTransformInverse;
        }

        /// <summary>
        /// Converts the Person in the <see cref="element"/> to a <see cref="MeshWrapper"/>
        /// </summary>
        /// <param name="element">The Person element</param>
        /// <param name="rpcMaterialIndex">-1 if no repoMaterial was created. Otherwise, the index where the created repoMaterial
        /// is inside the scene repoMaterial collection</param>
        /// <returns></returns>
        public MeshWrapper ConvertRPC(Element element, int rpcMaterialIndex)
        {
            // Non-visible objects are left out, so only what the view shows is exported.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = activeView
            };

            MeshWrapper meshWrapper = null;
            GeometryElement personGeomElement = element.get_Geometry(options);

            if (personGeomElement != null)   
            {
                meshWrapper = new MeshWrapper(rpcMaterialIndex, RepoFileExporter.dataStructures.Geometry.Primitive.Triangles);
                ConvertGeometryElement(meshWrapper, personGeomElement, Transform.Identity);
            }

            return meshWrapper;
        }

        private void ConvertGeometryElement(MeshWrapper meshWrapper, GeometryElement geometryElement, Transform transform)
        {
            foreach (GeometryObject geometryObject in geometryElement)
            {
                ConvertGeometryObject(meshWrapper, geometryObject, transform);
            }
        }

        private void ConvertGeometryObject(MeshWrapper meshWrapper, GeometryObject geometryObject, Transform transform)
        {
            // The do/while(false) loop lets each matched type break out after being handled; other
            // geometry types are ignored.
            do
            {
                var tryGeometryInstance = geometryObject as GeometryInstance;

                if (tryGeometryInstance != null)
                {
                    // Instance geometry is converted with the instance's own transform, which
                    // replaces the incoming one rather than being combined with it.
                    ConvertGeometryElement(meshWrapper, tryGeometryInstance.GetInstanceGeometry(),
                       tryGeometryInstance.Transform);
                    break;
                }
                var tryGeometryElement = geometryObject as GeometryElement;
                if (tryGeometryElement != null)
                {
                    ConvertGeometryElement(meshWrapper, tryGeometryElement, transform);
                    break;
                }

                var tryMesh = geometryObject as Mesh;

                if (tryMesh != null)
                {
                    ConvertMesh(meshWrapper, tryMesh, transform);
                    break;
                }
            } while (false);
        }

        private void ConvertMesh(MeshWrapper meshWrapper, Mesh mesh, Transform transform)
        {
            //Triangle faces need from 3 vertex to accomplish a schema.
            XYZ[] triangleFaceCollection = new XYZ[3];

            //morphological segmentation: mesh -> triangles -> vertices.
            for (int triangleIndex = 0; triangleIndex < mesh.NumTriangles; triangleIndex++)
            {
                MeshTriangle triangle = mesh.get_Triangle(triangleIndex);

                for (int vertexIndex = 0; vertexIndex < 3; vertexIndex++)
                {
                    // Only the transform's Scale is applied to the vertices; its rotation and
                    // translation are not.
                    triangleFaceCollection[vertexIndex] = transform.Scale * triangle.get_Vertex(vertexIndex);
                }

                // The normal is turned by the same inverse project transform as the points.
                XYZ normal = projectTransformInverse.OfVector(CrossProductFromTriangle(triangleFaceCollection));

                int presentVertexInMesh = meshWrapper.Vertices.Count;

                //We are going to add vertices n times in order to replicate the triangle, and 
                //normals are going to be shared by default. After that, we keep on processing all vertices.
                meshWrapper.Vertices.Add(new Vertex(projectTransformInverse.OfPoint(triangleFaceCollection[0]), normal));
                meshWrapper.Vertices.Add(new Vertex(projectTransformInverse.OfPoint(triangleFaceCollection[1]), normal));
                meshWrapper.Vertices.Add(new Vertex(projectTransformInverse.OfPoint(triangleFaceCollection[2]), normal));

                meshWrapper.Faces.Add(new DataStructures.Face(presentVertexInMesh, presentVertexInMesh + 1,
                    presentVertexInMesh + 2));
            }
        }

        /// <summary>
        /// The normal follows the winding A→B→C. A degenerate triangle has a zero cross product, so
        /// normalising it gives no usable direction.
        /// </summary>
        private static XYZ CrossProductFromTriangle(XYZ[] vertices)
        {
            //find the common normal.
            XYZ vectorAB = vertices[1] - vertices[0];
            XYZ vectorAC = vertices[2] - vertices[0];

            return vectorAB.CrossProduct(vectorAC).Normalize();
        }
    }
}
