/*
 * Helpers for stepping a halftone level up and for merging one dictionary into another.
 */
using TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures;
using System;
using System.Collections.Generic;

namespace TordaTro.Exporter.Utils
{
    internal static class Extensions
    {
        public static HalftoneType Next(this HalftoneType halftoneType)
        {
            // Steps None to Single and Single to Double; Double and any other value, including
            // Triple, give Triple.
            switch (halftoneType)
            {
                case HalftoneType.None:
                    return HalftoneType.Single;
                case HalftoneType.Single:
                    return HalftoneType.Double;
                default:
                    return HalftoneType.Triple;
            }
        }

        public static void AddRange<T, S>(this Dictionary<T, S> source, Dictionary<T, S> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("Empty collection");
            }

            // Keys already in source keep their values, so the first value added for a key wins; a
            // null collection throws instead.
            foreach (var item in collection)
            {
                if (!source.ContainsKey(item.Key))
                {
                    source.Add(item.Key, item.Value);
                }
            }
        }
    }
}
