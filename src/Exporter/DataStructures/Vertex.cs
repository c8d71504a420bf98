using Autodesk.Revit.DB;
using System.Collections.Generic;
using PluginResources;
using Units = repoInterface.Units;

namespace TordaTro.Exporter.DataStructures
{
    /// <summary>
    /// Represents a simple 3D Vertex.
    /// </summary>
    internal class Vertex
    {
        public Vertex(XYZ position, XYZ normal = null, UV uv = null) {
            Position = position;
            Normal = normal;
            UV = uv;
        }

        /// <summary>
        /// Position property.
        /// </summary>
        public XYZ Position { get; set; }

        /// <summary>
        /// Normal property.
        /// </summary>
        public XYZ Normal { get; set; }

        /// <summary>
        /// UV Coordinate <see cref="UV"/>.
        /// </summary>
        public UV UV { get; set; }

        /// <summary>
        /// Verfies whether the UV coordinate is present or not.
        /// </summary>
        public bool IsUVCoordinatePresent => UV != null;

        /// <summary>
        /// Verifies whether the normal is present or not.
        /// </summary>
        public bool IsNormalCoordinatePresent => Normal != null;

        /// <summary>
        /// Creates a copy of this vertex.
        /// </summary>
        /// <returns></returns>
        public Vertex Copy()
        {
            // Copies only the references to the position, normal and UV, which a duplicated vertex
            // then replaces with its own values.
            return new Vertex(Position, Normal, UV);
        }

        /// <summary>
        /// Gets the Position as expected by the repoFile format.
        /// </summary>
        /// <returns>A collection of coordinates (x, y, z)</returns>
        public List<double> Get3DRepoVertex(Units destUnits)
        {
            // Positions are held in feet and converted only here; for example, 1 foot becomes
            // 0.3048 when the destination unit is metres.
            return new List<double> { Utility.FromFoot(destUnits, Position.X), Utility.FromFoot(destUnits, Position.Y), Utility.FromFoot(destUnits, Position.Z) };
        }
        /// <summary>
        /// Gets the Normal as expected by the repoFile format.
        /// </summary>
        /// <returns>A collection of float coordinates (x, y, z).</returns>
        public List<float> Get3DRepoNormal() {

            // A missing normal gives an empty list rather than null, so callers can tell absence
            // by the count.
            if (!IsNormalCoordinatePresent) {
                return new List<float>();
            }

            // Narrowing to float loses precision, which is acceptable for directions.
            return new List<float> { (float)Normal.X, (float)Normal.Y, (float)Normal.Z};
        }
        /// <summary>
        /// Gets the UV Coordinates as expected by the repoFile format.
        /// </summary>
        /// <returns>A collection of float coordinates (u, v).</returns>
        public List<float> Get3DRepoUV() {
            // A missing UV gives an empty list, the same way as a missing normal.
            if (!IsUVCoordinatePresent)
            {
                return new List<float>();
            }

            return new List<float> { (float)UV.U, (float)UV.V };
        }
    }
}
