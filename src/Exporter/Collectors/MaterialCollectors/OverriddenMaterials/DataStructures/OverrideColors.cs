/*
 * Declares two internal enums: halftone levels numbered 0 to 3, and three pattern kinds (solid
 * fill, hatching, other).
 */
namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{
    internal enum HalftoneType
    {
        None = 0,
        Single = 1,
        Double = 2,
        Triple = 3
    };

    internal enum PatternType
    {
        SolidFill,
        Hatching,
        Other
    };
}
