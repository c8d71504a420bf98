/*
 * Carries graphics overrides: surface color, transparency, and projection line color, pattern and
 * weight. It reports which of these are set by checking them against sentinel values.
 */
using Autodesk.Revit.DB;

namespace TordaTro.Exporter.Wrappers
{
    /*
     * Overridden graphics settings applies to Elements as well as Categories.
     * If the user sets projection surface or cut surface overrides, the settings
     * are stored in the Graphics Overrides section within the file.
     */
    internal class OverriddenMaterialWrapper
    {
        public OverriddenMaterialWrapper(Color overriddenColor, int overriddenTransparency,
            Color overriddenProjectionLineColor, ElementId overriddenProjectionLinePatternId, int overriddenProjectionLineWeight)
        {
            OverriddenColor = overriddenColor;
            OverriddenTransparency = overriddenTransparency;
            OverriddenProjectionLineColor = overriddenProjectionLineColor;
            OverriddenProjectionLinePatternId = overriddenProjectionLinePatternId;
            OverriddenProjectionLineWeight = overriddenProjectionLineWeight;
        }

        public Color OverriddenColor { get; set; }

        public int OverriddenTransparency { get; set; }

        public Color OverriddenProjectionLineColor { get; set; }

        public ElementId OverriddenProjectionLinePatternId { get; set; }

        public int OverriddenProjectionLineWeight { get; set; }

        public bool IsColorOverridden => OverriddenColor != null;

        public bool IsProjectionLineColorOverridden => OverriddenProjectionLineColor != null;

        /// <summary>
        /// A pattern id of -1 means no pattern override.
        /// </summary>
        public bool IsProjectionLinePatternOverridden => OverriddenProjectionLinePatternId.IntegerValue != -1;

        /// <summary>
        /// A negative line weight means no weight override; 0 and above count as set.
        /// </summary>
        public bool IsProjectionLineWeightOverridden => OverriddenProjectionLineWeight >= 0;

        /// <summary>
        /// Transparency 0 counts as not overridden.
        /// </summary>
        public bool IsTransparencyOverridden => OverriddenTransparency != 0;

        public string GetId()
        {
            // The id combines the transparency with the color's hash when a color is set; for
            // example, transparency 30 and no color give "30". Line overrides are not part of it.
            string id = OverriddenTransparency.ToString();
            if (IsColorOverridden)
            {
                id += ":" + OverriddenColor.GetHashCode();
            }

            return id;
        }
    }
}
