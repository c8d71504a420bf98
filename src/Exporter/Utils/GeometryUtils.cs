using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Wrappers;
using Face = TordaTro.Exporter.DataStructures.Face;
using Primitive = RepoFileExporter.dataStructures.Geometry.Primitive;

namespace TordaTro.Exporter.Utils
{
    public static class GeometryUtils
    {
        /// <summary>
        /// Replaces each vertex with a new one holding only the moved position, so normals and UVs
        /// are lost.
        /// </summary>
        internal static void TransformMesh(Transform transform, ref MeshWrapper mesh)
        {
            for (var i = 0; i < mesh.Vertices.Count; i++)
            {
                var verticePos = transform.OfPoint(mesh.Vertices[i].Position);
                mesh.Vertices[i] = new Vertex(verticePos);
            }
        }

        /// <summary>
        /// Clips line meshes to the box in the box's local space; segments fully outside are
        /// dropped and crossing ones are cut at the boundary.
        /// </summary>
        internal static void ClipLinesMeshWrapper(BoundingBoxXYZ bbox, MeshWrapper meshWrapper, bool ignoreZ)
        {
            if (meshWrapper.Type != Primitive.Lines)
            {
                // Only relevant for curves.
                return;
            }
            
            // The box extents are local, so points are moved into box space first and moved back
            // at the end.
            TransformMesh(bbox.Transform.Inverse, ref meshWrapper);

            var intersectedFaces = new List<Face>();
            var intersectedVertices = new List<Vertex>();


            foreach (Face face in meshWrapper.Faces)
            {
                var vertex0 = meshWrapper.Vertices[face.Index0];
                var vertex1 = meshWrapper.Vertices[face.Index1];
                
                var is0InsideBBox = IsPointInsideBbox(bbox, vertex0.Position, ignoreZ);
                var is1InsideBBox = IsPointInsideBbox(bbox, vertex1.Position, ignoreZ);
                // Each end outside the bbox is cut where the segment enters the bbox from that end.
                var intersection0 = is0InsideBBox ? null : GetLineBboxIntersection(bbox.Min, bbox.Max, vertex0.Position, vertex1.Position, true);
                var intersection1 = is1InsideBBox ? null : GetLineBboxIntersection(bbox.Min, bbox.Max, vertex1.Position, vertex0.Position, true);

                if (is0InsideBBox || is1InsideBBox || intersection0 != null && intersection1 != null) // the segment reaches into the bbox
                {
                    // A cut end gets a new vertex, so a vertex shared with a neighbouring segment
                    // keeps its position for that segment.
                    if (intersection0 != null) vertex0 = new Vertex(intersection0);
                    if (intersection1 != null) vertex1 = new Vertex(intersection1);
                    // Each kept segment gets its own two vertices, so shared vertices are
                    // duplicated.
                    var faceIndex = intersectedVertices.Count;
                    intersectedVertices.Add(vertex0); 
                    intersectedVertices.Add(vertex1);
                    intersectedFaces.Add(new Face(faceIndex, faceIndex+1));
                }
            }

            meshWrapper.Vertices.Clear();
            meshWrapper.Faces.Clear();
            meshWrapper.Vertices.AddRange(intersectedVertices);
            meshWrapper.Faces.AddRange(intersectedFaces);

            TransformMesh(bbox.Transform, ref meshWrapper);
        }


        /// <summary>
        /// Points within epsilon of a face count as inside, so points lying on the boundary are not
        /// dropped through rounding.
        /// </summary>
        internal static bool IsPointInsideBbox(BoundingBoxXYZ bbox, XYZ point, bool ignoreZ = false, double epsilon = 0.00001)
        {
            bool inX = point.X >= bbox.Min.X - epsilon && point.X <= bbox.Max.X + epsilon;
            bool inY = point.Y >= bbox.Min.Y - epsilon && point.Y <= bbox.Max.Y + epsilon;
            bool inZ = ignoreZ || (point.Z >= bbox.Min.Z - epsilon && point.Z <= bbox.Max.Z + epsilon);
            
            return inX && inY && inZ;
            
        }

        /// <summary>
        /// Returns the point where the segment, going from lineStart, enters the box through a
        /// face, or null if it enters no face (lineStart inside, or the segment passes by).
        /// </summary>
        public static XYZ GetLineBboxIntersection(XYZ bboxMin, XYZ bboxMax, XYZ lineStart, XYZ lineEnd, bool ignoreZ)
        {
            XYZ getIntersection(double fDst1, double fDst2, XYZ P1, XYZ P2) {  
                // Distances are positive on the box's side of the plane, so only a crossing from
                // outside in counts; example: distances -2 and 6 give t = 0.25, a quarter of the
                // way along. A crossing beyond the box's extent in another axis is not on the face.
                if ((fDst1 * fDst2) >= 0.0 || fDst1 == fDst2 || fDst1 > 0.0) return null;  
                var point = P1 + (P2 - P1) * ( -fDst1 / (fDst2 - fDst1 ));  
                return IsPointInsideBbox(new BoundingBoxXYZ { Min = bboxMin, Max = bboxMax }, point, ignoreZ) ? point : null;
            }

            if (lineEnd.X < bboxMin.X && lineStart.X < bboxMin.X ||
                lineEnd.X > bboxMax.X && lineStart.X > bboxMax.X ||
                lineEnd.Y < bboxMin.Y && lineStart.Y < bboxMin.Y ||
                lineEnd.Y > bboxMax.Y && lineStart.Y > bboxMax.Y ||
                !ignoreZ && lineEnd.Z < bboxMin.Z && lineStart.Z < bboxMin.Z ||
                !ignoreZ && lineEnd.Z > bboxMax.Z && lineStart.Z > bboxMax.Z)
            {
                return null;
            }

            XYZ intersectionPoint = getIntersection(lineStart.X - bboxMin.X, lineEnd.X - bboxMin.X, lineStart, lineEnd);
            if (intersectionPoint == null)
            {
                intersectionPoint = getIntersection(lineStart.Y - bboxMin.Y, lineEnd.Y - bboxMin.Y, lineStart, lineEnd);
            }
            if (intersectionPoint == null && !ignoreZ)
            {
                intersectionPoint = getIntersection(lineStart.Z - bboxMin.Z, lineEnd.Z - bboxMin.Z, lineStart, lineEnd);
            }
            if (intersectionPoint == null)
            {
                intersectionPoint = getIntersection(bboxMax.X - lineStart.X, bboxMax.X - lineEnd.X, lineStart, lineEnd);
            }
            if (intersectionPoint == null)
            {
                intersectionPoint = getIntersection(bboxMax.Y - lineStart.Y, bboxMax.Y - lineEnd.Y, lineStart, lineEnd);
            }
            if (intersectionPoint == null)
            {
                if (ignoreZ)
                {
                    return null;
                }

                intersectionPoint = getIntersection(bboxMax.Z - lineStart.Z, bboxMax.Z - lineEnd.Z, lineStart, lineEnd);
            }

            return intersectionPoint;
        }

        /// <summary>
        /// Projects each vertex onto the box plane at local Z = offset, keeping its local X and Y.
        /// </summary>
        internal static void FlattenVerticesOn2DBoundingBox(IEnumerable<Vertex> vertices, Transform bboxTransform, double offset = 0)
        {
            // useful for sections, because curves tend to be in the middle of the section, with a Z coordinate = 0
            foreach (Vertex vertex in vertices)
            {
                var revertedPosition = bboxTransform.Inverse.OfPoint(vertex.Position);
                var newPosition = new XYZ(revertedPosition.X, revertedPosition.Y, offset);
                newPosition = bboxTransform.OfPoint(newPosition);
                vertex.Position = newPosition;
            }
        }
    }
}
