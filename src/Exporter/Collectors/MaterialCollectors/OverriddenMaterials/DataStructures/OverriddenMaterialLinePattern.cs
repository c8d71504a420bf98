/*
 * Wraps an optional projection line pattern override, using an id with value -1 to mean "no
 * override" so merges keep an earlier pattern.
 */
using Autodesk.Revit.DB;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{

    public class OverriddenMaterialLinePattern
    {
        public OverriddenMaterialLinePattern()
        {
            OverriddenPatternId = new ElementId(-1);
        }

        /// <summary>
        /// A null id keeps the -1 sentinel; ElementId.InvalidElementId also has value -1, so it too
        /// reads as absent.
        /// </summary>
        public OverriddenMaterialLinePattern(ElementId patternId) : this()
        {
            if (patternId != null)
            {
                OverriddenPatternId = patternId;
            }
        }

        public bool IsOverriddenPatternPresent => OverriddenPatternId.IntegerValue != -1;

        public ElementId OverriddenPatternId { get; private set; }

        public void Update(OverriddenMaterialLinePattern newPattern)
        {
            if (newPattern.IsOverriddenPatternPresent)
            {
                OverriddenPatternId = newPattern.OverriddenPatternId;
            }
        }
    }
}
