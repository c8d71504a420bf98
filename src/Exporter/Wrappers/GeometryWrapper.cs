using System.Collections.Generic;
using System.Linq;

namespace TordaTro.Exporter.Wrappers
{
    /// <summary>
    /// Groups an element's meshes by material index, at most one mesh per material.
    /// </summary>
    internal class GeometryWrapper
    {
        private readonly Dictionary<int, MeshWrapper> materialIdToMeshWrapperMap;

        public GeometryWrapper() => materialIdToMeshWrapperMap = new Dictionary<int, MeshWrapper>();

        public GeometryWrapper(MeshWrapper meshWrapper) : this() => AddMeshWrapper(meshWrapper);

        public bool IsAnyFacePresent => MeshWrappers.Any(m => m.Faces.Count != 0);
        public ICollection<MeshWrapper> MeshWrappers => materialIdToMeshWrapperMap.Values;
        public int MeshWrappersCount => materialIdToMeshWrapperMap.Values.Count;

        /// <summary>
        /// Creates an empty triangle mesh the first time a material index is requested, so callers
        /// always get a mesh back.
        /// </summary>
        public MeshWrapper GetMeshWrapper(int materialIndex)
        {
            // Most elements will have the same material along all their faces, so they will use the exact same Mesh in their Geometry instance.
            if (!materialIdToMeshWrapperMap.ContainsKey(materialIndex))
            {
                AddMeshWrapper(
                    new MeshWrapper(
                        materialIndex,
                        RepoFileExporter.dataStructures.Geometry.Primitive
                            .Triangles)); // meshwrapper type triangle by default, refactor if we need other primitive types
            }

            return materialIdToMeshWrapperMap[materialIndex];
        }

        /// <summary>
        /// Dictionary.Add throws if a mesh with the same material index is already present.
        /// </summary>
        public void AddMeshWrapper(MeshWrapper meshWrapper) => materialIdToMeshWrapperMap.Add(meshWrapper.MaterialIndex, meshWrapper);
    }
}
