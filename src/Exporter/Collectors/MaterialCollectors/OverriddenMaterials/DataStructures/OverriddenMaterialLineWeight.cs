/*
 * Wraps an optional projection line weight, where -1 means no override and any value of 0 or more
 * counts as set.
 */
namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{
    public class OverriddenMaterialLineWeight
    {
        public OverriddenMaterialLineWeight()
        {
            OverriddenWeight = -1;
        }

        public OverriddenMaterialLineWeight(int weight) : this()
        {
            OverriddenWeight = weight;
        }

        public bool IsOverriddenWeightPresent => OverriddenWeight >= 0;

        public int OverriddenWeight { get; private set; }

        /// <summary>
        /// A negative incoming weight leaves the current weight unchanged.
        /// </summary>
        public void Update(OverriddenMaterialLineWeight newWeight)
        {
            if (newWeight.IsOverriddenWeightPresent)
            {
                OverriddenWeight = newWeight.OverriddenWeight;
            }
        }
    }
}
