/*
 * Merges the override layers gathered for one element into a single result and turns it into an
 * OverriddenMaterialWrapper. Layers are kept on a stack, so the last one added is merged first and
 * the first one added is merged last, winning wherever it overrides.
 */
using Autodesk.Revit.DB;
using TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures;
using TordaTro.Exporter.Utils;
using TordaTro.Exporter.Wrappers;
using System.Collections.Generic;
using System.Linq;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials
{
    class OverriddenMaterialsAnalyzer
    {
        private readonly Stack<OverriddenMaterial> overriddenMaterials;

        public OverriddenMaterialsAnalyzer()
        {
            overriddenMaterials = new Stack<OverriddenMaterial>();
        }

        public void AddOverriddenMaterial(OverriddenMaterial overriddenMaterial)
        {
            if (overriddenMaterial != null)
            {
                overriddenMaterials.Push(overriddenMaterial);
            } 
        }

        /// <summary>
        /// Pops every layer onto an empty base, leaving the stack empty afterwards.
        /// </summary>
        internal OverriddenMaterialWrapper GetResultOverriddenMaterial()
        {
            OverriddenMaterial result = new OverriddenMaterial();
            while (overriddenMaterials.Any())
            {
                var material = overriddenMaterials.Pop();
                result.Update(material);
            }

            return GenerateOverriddenMaterialWrapper(result);
        }

        /// <summary>
        /// A visible solid-fill foreground color wins over the background one; if neither qualifies
        /// the surface color is null and halftone is skipped. Halftone lightens only the surface
        /// color, never the line color.
        /// </summary>
        private OverriddenMaterialWrapper GenerateOverriddenMaterialWrapper(OverriddenMaterial overriddenMaterial)
        {
            Color color = overriddenMaterial.BackgroundMaterialColor.IsResultColor ? overriddenMaterial.BackgroundMaterialColor.OverriddenColor : null;
            color = overriddenMaterial.ForegroundMaterialColor.IsResultColor ? overriddenMaterial.ForegroundMaterialColor.OverriddenColor : color;
            color = color != null ? GetResultColor(color, overriddenMaterial.HalftoneType) : color;

            return new OverriddenMaterialWrapper(color, overriddenMaterial.Transparency, overriddenMaterial.ProjectionLineColor.OverriddenColor, overriddenMaterial.ProjectionLinePattern.OverriddenPatternId, overriddenMaterial.ProjectionLineWeight.OverriddenWeight);
        }

        /// <summary>
        /// Blends once per unit of the halftone type's integer value; a value of 0 returns the
        /// color unchanged.
        /// </summary>
        private Color GetResultColor(Color color, HalftoneType halftoneType)
        {
            for (int i = 0; i < (int)halftoneType; i++)
            {
                color = GetHalftoneColor(color);
            }

            return color;
        }

        /// <summary>
        /// Moves each channel halfway toward 255 and truncates: red 100 becomes (155 * 0.5) + 100 =
        /// 177.5, stored as 177.
        /// </summary>
        private Color GetHalftoneColor(Color color)
        {
            return new Color((byte)(((255 - color.Red) * 0.5) + color.Red), (byte)(((255 - color.Green) * 0.5) + color.Green), (byte)(((255 - color.Blue) * 0.5) + color.Blue));
        }
    }
}
