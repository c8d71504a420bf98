/*
 * Holds one layer of view graphic overrides: surface pattern colors, projection line color,
 * pattern and weight, halftone and transparency. The parameterless constructor gives a base with
 * nothing overridden, and the other reads a Revit OverrideGraphicSettings. Update copies only what
 * the incoming layer actually overrides, so merging layers in order lets later ones win field by
 * field.
 */
using Autodesk.Revit.DB;
using TordaTro.Exporter.Utils;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{
    class OverriddenMaterial
    {
        /// <summary>
        /// Every part starts in its "not overridden" state, and transparency stays 0, which
        /// IsTransparencyOverridden treats as no override.
        /// </summary>
        public OverriddenMaterial()
        {
            ForegroundMaterialColor = new OverriddenMaterialColor();
            BackgroundMaterialColor = new OverriddenMaterialColor();

            ProjectionLineColor = new OverriddenMaterialColor();
            ProjectionLinePattern = new OverriddenMaterialLinePattern();
            ProjectionLineWeight = new OverriddenMaterialLineWeight();

            HalftoneType = HalftoneType.None;
        }

        public OverriddenMaterial(OverrideGraphicSettings overrideGraphicSettings, Document document)
        {
            ForegroundMaterialColor = new OverriddenMaterialColor(overrideGraphicSettings.IsSurfaceForegroundPatternVisible, overrideGraphicSettings.SurfaceForegroundPatternId, overrideGraphicSettings.SurfaceForegroundPatternColor, document);
            BackgroundMaterialColor = new OverriddenMaterialColor(overrideGraphicSettings.IsSurfaceBackgroundPatternVisible, overrideGraphicSettings.SurfaceBackgroundPatternId, overrideGraphicSettings.SurfaceBackgroundPatternColor, document);

            // Visibility is passed as true so the projection line color is kept whenever the
            // settings hold a valid color.
            ProjectionLineColor = new OverriddenMaterialColor(true, overrideGraphicSettings.ProjectionLinePatternId, overrideGraphicSettings.ProjectionLineColor, document);
            ProjectionLinePattern = new OverriddenMaterialLinePattern(overrideGraphicSettings.ProjectionLinePatternId);
            ProjectionLineWeight = new OverriddenMaterialLineWeight(overrideGraphicSettings.ProjectionLineWeight);
            // Halftone is a flag in the settings, so a single layer yields either None or Single.
            HalftoneType = overrideGraphicSettings.Halftone ? HalftoneType.Single : HalftoneType.None;

            Transparency = overrideGraphicSettings.Transparency;
        }

        public OverriddenMaterialColor ForegroundMaterialColor { get; set; }

        public OverriddenMaterialColor BackgroundMaterialColor { get; set; }

        public OverriddenMaterialColor ProjectionLineColor { get; set; }

        public OverriddenMaterialLineWeight ProjectionLineWeight { get; set; }

        public OverriddenMaterialLinePattern ProjectionLinePattern { get; set; }

        public int Transparency { get; private set; }

        public bool IsTransparencyOverridden => Transparency != 0;

        public HalftoneType HalftoneType { get; private set; }

        /// <summary>
        /// HalftoneType becomes Next() of its current value whenever the incoming layer has
        /// halftone and otherwise stays, so each halftone layer moves it on once. Transparency is
        /// taken only when the incoming value is non-zero, so a 0 never clears an earlier setting.
        /// </summary>
        public void Update(OverriddenMaterial newOverriddenMaterial)
        {
            HalftoneType = newOverriddenMaterial.HalftoneType != HalftoneType.None ? HalftoneType.Next() : HalftoneType;
            if (newOverriddenMaterial.IsTransparencyOverridden)
            {
                Transparency = newOverriddenMaterial.Transparency;
            }

            ForegroundMaterialColor.Update(newOverriddenMaterial.ForegroundMaterialColor);
            BackgroundMaterialColor.Update(newOverriddenMaterial.BackgroundMaterialColor);

            ProjectionLineColor.Update(newOverriddenMaterial.ProjectionLineColor);
            ProjectionLinePattern.Update(newOverriddenMaterial.ProjectionLinePattern);
            ProjectionLineWeight.Update(newOverriddenMaterial.ProjectionLineWeight);
        }
    }
}
