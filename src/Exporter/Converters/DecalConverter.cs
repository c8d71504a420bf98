using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Wrappers;
using Face = TordaTro.Exporter.DataStructures.Face;
using Material=Autodesk.Revit.DB.Material;

namespace TordaTro.Exporter.Converters
{
    /// <summary>
    /// Perform conversions from Decal elements to <see cref="MeshWrapper"/>
    /// </summary>
    internal class DecalConverter
    {
        private readonly Options getGeometryOptions;

        /// <summary>
        /// The geometry options are built once and reused for every decal converted with this
        /// instance.
        /// </summary>
        public DecalConverter(View3D activeView)
        {
            getGeometryOptions = new Options
            {
                View = activeView //at this time, the 3d view type is the only type supported by decal.
            };
        }

        /// <summary>
        /// Converts the Decal <see cref="element"/> to a <see cref="MeshWrapper"/>
        /// </summary>
        /// <param name="element">The current Decal element.</param>
        /// <param name="transform">The transformation matrix to apply when converting the geometry.</param>
        /// <param name="materialIndex">-1 if no repoMaterial was created. Otherwise, the index where the created repoMaterial
        /// is inside the scene repoMaterial collection</param>
        /// <returns></returns>
        public MeshWrapper ConvertDecal(Element element, Transform transform, int materialIndex)
        {
            // Stays null when there is no geometry or not exactly four corners, so callers must
            // handle a null result.
            MeshWrapper decalMeshWrapper = null;
            var geomElement = element.get_Geometry(getGeometryOptions);
            if (geomElement != null)
            {
                var quadPoints = GetQuadPoints(geomElement, transform);

                // Only a four-corner quad can be turned into the two triangles below; any other
                // count is skipped.
                if (quadPoints.Count == 4)
                {
                    decalMeshWrapper = new MeshWrapper(materialIndex, RepoFileExporter.dataStructures.Geometry.Primitive.Triangles);
                    AddVertices(decalMeshWrapper, quadPoints);
                    AddFaces(decalMeshWrapper);
                }
            }
            return decalMeshWrapper;
        }

        private List<XYZ> GetQuadPoints(GeometryElement geometryElement, Transform transform)
        {
            List<XYZ> quadPoints = new List<XYZ>();

            foreach (GeometryObject geometryObject in geometryElement)
            {
                var tryLine = geometryObject as Line;
                if (tryLine != null)
                {
                    // Each line's origin is taken as one corner, so the corner order follows the
                    // order of the lines in the geometry.
                    quadPoints.Add(transform.OfPoint(tryLine.Origin));
                }
            }

            return quadPoints;
        }
        private void AddVertices(MeshWrapper decalMeshWrapper, List<XYZ> quadPoints)
        {
            // The UVs map the quad corners in order to (0,1), (1,1), (1,0) and (0,0). A zero
            // normal is stored instead of null.
            decalMeshWrapper.Vertices.AddRange(new List<Vertex>()
            {
                new Vertex(quadPoints[0], XYZ.Zero ,new UV(0, 1)),
                new Vertex(quadPoints[1],XYZ.Zero ,new UV(1, 1)),
                new Vertex(quadPoints[2], XYZ.Zero, new UV(1, 0)),
                new Vertex(quadPoints[3], XYZ.Zero, new UV(0, 0)),
            });
        }
        private void AddFaces(MeshWrapper decalMeshWrapper)
        {
            // The quad 0-1-2-3 is split along the 0-2 diagonal; the indices are local, so the
            // wrapper must be empty before this call.
            decalMeshWrapper.Faces.AddRange(new List<Face>()
            {
                new Face(0,1,2),
                new Face(0,2,3)
            });
        }
    }
}
