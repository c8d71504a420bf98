using System.Collections.Generic;
using RepoFileExporter.dataStructures.Geometry;

namespace TordaTro.Exporter.DataStructures
{
    /// <summary>
    /// This class represents a simple 3D face.
    /// </summary>
    internal class Face
    {
        /// <summary>
        /// A two-index face is a line segment; Index2 stays 0 and is never written out.
        /// </summary>
        public Face(int index0, int index1)
        {
            Index0 = index0;
            Index1 = index1;
            Type = Primitive.Lines;
        }
        /// <summary>
        /// A three-index face is a triangle.
        /// </summary>
        public Face(int index0, int index1, int index2)
        {
            Index0 = index0;
            Index1 = index1;
            Index2 = index2;
            Type = Primitive.Triangles;
        }

        /// <summary>
        /// The index of the face start point.
        /// </summary>
        public int Index0 { get; set; }

        /// <summary>
        /// The index of the face end point.
        /// </summary>
        public int Index1 { get; set; }

        /// <summary>
        /// In case that the face represent a triangle, this is the index of the third point.
        /// </summary>
        public int Index2 { get; set; }

        internal Primitive Type;

        /// <summary>
        /// Get the coordinates as expected by the RepoBIM format.
        /// </summary>
        /// <returns></returns>
        public List<uint> Get3DRepoFace()
        {
            // Negative indices would wrap to large values in the uint cast, so indices are
            // expected to be non-negative.
            if (Type == Primitive.Triangles)
            {
                return new List<uint> { (uint)Index0, (uint)Index1, (uint)Index2 };
            }

            // Lines give two indices and triangles give three, so readers of the result must check
            // the length or the Type.
            return new List<uint> { (uint)Index0, (uint)Index1};
        }

        /// <summary>
        /// Verify whether the current face is the flip of the other as a parameter.
        /// Only LINES can be flipped.
        /// </summary>
        /// <param name="otherFace"></param>
        /// <returns></returns>
        public bool IsTheFlipOf(Face otherFace)
        {
            // Only reversed lines count as flips; for example, (3,5) is the flip of (5,3).
            // Triangles always return false.
            return (Type == Primitive.Lines && otherFace.Type == Primitive.Lines
                                              && Index0 == otherFace.Index1
                                              && Index1 == otherFace.Index0);
        }

        /// <summary>
        /// Verify whether the face has no size. Only LINES are checked.
        /// </summary>
        /// <returns></returns>
        public bool HasNoSize()
        {
            // A line whose two indices match is a zero-length segment. Triangles are never
            // reported as having no size.
            return Type == Primitive.Lines &&
                   Index0 == Index1;
        }

        /// <summary>
        /// Verify whether the current face is equal as the parameter.
        /// </summary>
        /// <param name="otherFace">The face to compare with.</param>
        /// <returns></returns>
        public bool Equals(Face otherFace)
        {
            // Index order matters, so (0,1,2) is not equal to (1,2,0). Index2 is compared for
            // lines too, where it is 0 on both.
            return Type == otherFace.Type &&
                   Index0 == otherFace.Index0 &&
                   Index1 == otherFace.Index1 &&
                   Index2 == otherFace.Index2;
        }
    }
}
