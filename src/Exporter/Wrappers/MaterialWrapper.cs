using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TordaTro.Exporter.Wrappers
{
    /// <summary>
    /// Material values as written to the file; equality and hash cover every field that affects the
    /// output, so duplicates can be merged.
    /// </summary>
    internal class MaterialWrapper
    {
        private Color diffuseColor;
        private int transparency;
        private readonly int shininess;

        /// <summary>
        /// -1 for both line fields means no line weight or pattern was set.
        /// </summary>
        public int LineWeight;

        public int LinePatternId;

        public MaterialWrapper(Color diffuseColor, int transparency, int shininess, int lineWeight = -1, int linePatternId = -1)
        {
            this.diffuseColor = diffuseColor;
            this.transparency = transparency;
            this.shininess = shininess;
            LineWeight = lineWeight;
            LinePatternId = linePatternId;
            TextureWrapper = new TextureWrapper();
        }

        /// <summary>
        /// Channels are scaled from 0..255 to 0..1, for example Red 128 gives 0.502; alpha is fixed
        /// at 1 because transparency is stored separately.
        /// </summary>
        public List<float> Diffuse => new List<float>()
        {
            diffuseColor.Red / 255f,
            diffuseColor.Green / 255f,
            diffuseColor.Blue / 255f,
            1f
        };

        // Note: Revit uses transparency, rather than opacity
        public float Transparency => transparency / 100f;

        // normalizes shininess to the range [0,1]
        public float Shininess => shininess / 128f;

        public TextureWrapper TextureWrapper { get; set; }

        /*
         * Overrides the color found in the material by product of Revit overrides.
         * Application level overrides are ignored.
         * @param overriddenColor New color, overriding the original one.
         * Equivalent to null.
         */
        public void SetOverriddenColor(Color overriddenColor) => diffuseColor = overriddenColor;

        /*
         * Overrides the transparency found in the material by product of Revit overrides.
         * Application level overrides are ignored.
         * @param overriddenTransparency New transparency, overriding the original one.
         * Equivalent to 0.
         */
        public void SetOverriddenTransparency(int overriddenTransparency) => transparency = overriddenTransparency;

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
                    // The exact type check keeps a subclass instance from ever being equal to a
                    // base instance.
                    isEqual = GetType() == other.GetType() && Equals(other as MaterialWrapper);
                }
            }

            return isEqual;
        }

        public bool Equals(MaterialWrapper other)
        {
            bool isEqual = false;
            if (other != null)
            {
                // Textures compare by index only, so two materials with the same texture but
                // different texture transforms count as equal.
                isEqual = diffuseColor.Red == other.diffuseColor.Red && diffuseColor.Green == other.diffuseColor.Green &&
                          diffuseColor.Blue == other.diffuseColor.Blue && other.transparency == transparency &&
                          other.shininess == shininess && other.LinePatternId == LinePatternId && other.LineWeight == LineWeight && TextureWrapper.Equals(other.TextureWrapper);
            }

            return isEqual;
        }

        // formula from http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-overriding-gethashcode-in-c
        public override int GetHashCode() => (((((((((((17 * 27) + diffuseColor.Red.GetHashCode()) * 27) + diffuseColor.Green.GetHashCode()) * 27) +
                                                diffuseColor.Blue.GetHashCode()) * 27) + transparency.GetHashCode()) * 27 + shininess.GetHashCode())*27 + LinePatternId.GetHashCode()) * 27 + LineWeight.GetHashCode())* 27 + TextureWrapper.GetHashCode();
    }
}
