/*
 * Pairs a texture index with a texture transform; -1 and the identity transform mark a material
 * with no texture.
 */
using Autodesk.Revit.DB;

namespace TordaTro.Exporter.Wrappers
{
    internal class TextureWrapper
    {
        private const int invalidTextureIndex = -1;

        public TextureWrapper()
        {
            TextureIndex = invalidTextureIndex;
            TextureTransform = Transform.Identity;
        }

        public TextureWrapper(int addedTextureIndex, Transform textureTransform)
        {
            TextureIndex = addedTextureIndex;
            TextureTransform = textureTransform;
        }

        public int TextureIndex { get; }

        public Transform TextureTransform { get; }

        #region Equality members

        public override bool Equals(object other)
        {
            bool isEqual = false;
            if (other != null)
            {
                if (ReferenceEquals(this, other))
                {
                    isEqual = true;
                }
                else
                {
                    isEqual = GetType() == other.GetType() && Equals(other as TextureWrapper);
                }
            }

            return isEqual;
        }

        /// <summary>
        /// Only the index is compared, so wrappers with different transforms but the same index are
        /// equal, and two untextured wrappers are equal because both hold -1.
        /// </summary>
        public bool Equals(TextureWrapper other) => other != null && other.TextureIndex == TextureIndex;

        /// <summary>
        /// Matches Equals by hashing the index alone.
        /// </summary>
        public override int GetHashCode() => TextureIndex.GetHashCode();

        #endregion
    }
}
