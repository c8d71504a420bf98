/*
 * Describes one overridden color slot together with its fill pattern kind and visibility, built
 * from a Revit override and merged layer by layer. IsResultColor tells whether the slot shows a
 * solid color that can stand for the surface color.
 */
using Autodesk.Revit.DB;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{
    class OverriddenMaterialColor
    {
        public OverriddenMaterialColor()
        {
            PatternType = PatternType.Other;
        }

        /// <summary>
        /// When the pattern is hidden, color stays null and the pattern type stays Other, so a
        /// hidden slot never counts as a result color; an invalid Color is dropped the same way.
        /// </summary>
        public OverriddenMaterialColor(bool isPatternVisible, ElementId patternId, Color patternColor, Document document) : this()
        {
            IsVisible = isPatternVisible;
            if (IsVisible)
            {
                if (patternColor.IsValid)
                {
                    OverriddenColor = patternColor;
                }

                PatternType = GetPatternType(patternId, document);
            }
        }

        public bool IsVisible { get; private set; }

        public Color OverriddenColor { get; private set; }

        public bool IsOverriddenColorPresent => OverriddenColor != null;

        public PatternType PatternType { get; private set; }

        public bool IsResultColor => IsVisible && PatternType == PatternType.SolidFill && IsOverriddenColorPresent;

        /// <summary>
        /// Color is replaced only by a present color and pattern type only by SolidFill or
        /// Hatching, so Other keeps the earlier value; visibility is always taken from the newer
        /// layer.
        /// </summary>
        public void Update(OverriddenMaterialColor newColor)
        {
            if (newColor.IsOverriddenColorPresent)
            {
                OverriddenColor = newColor.OverriddenColor;
            }

            if (newColor.PatternType == PatternType.SolidFill || newColor.PatternType == PatternType.Hatching)
            {
                PatternType = newColor.PatternType;
            }

            IsVisible = newColor.IsVisible;
        }

        /// <summary>
        /// An invalid id gives Other; any other id gives SolidFill if it resolves to a solid fill
        /// pattern element, else Hatching, including ids that resolve to no fill pattern.
        /// </summary>
        private PatternType GetPatternType(ElementId patternId, Document document)
        {
            PatternType type = PatternType.Other;
            if (patternId != ElementId.InvalidElementId)
            {
                type = IsSolidFillPattern(patternId, document) ? PatternType.SolidFill : PatternType.Hatching;
            }

            return type;
        }

        private bool IsSolidFillPattern(ElementId patternId, Document document)
        {
            bool isSolidFill = false;
            if (patternId != ElementId.InvalidElementId)
            {
                if (document.GetElement(patternId) is FillPatternElement fillPatternElement)
                {
                    isSolidFill = fillPatternElement.GetFillPattern().IsSolidFill;
                }
            }

            return isSolidFill;
        }
    }
}
