/*
 * Pairs a view filter's category set and element rule with the overrides the view applies for that
 * filter, so an element can be tested against it.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures
{
    class FilterWrapper
    {
        private readonly HashSet<ElementId> categories;

        private readonly ElementFilter elementFilter;

        public FilterWrapper(ParameterFilterElement parameterFilterElement, OverriddenMaterial overriddenMaterial)
        {
            this.categories = new HashSet<ElementId>(parameterFilterElement.GetCategories());
            this.elementFilter = parameterFilterElement.GetElementFilter();
            OverriddenMaterial = overriddenMaterial;
        }

        public OverriddenMaterial OverriddenMaterial { get; }

        /// <summary>
        /// Passes when the element's category is in the filter's set and, if a rule exists, the
        /// rule also accepts it; with no rule, category alone decides.
        /// </summary>
        public bool PassesFilter(Element element)
        {
            bool passesFilter = categories.Contains(element.Category.Id);
            if (passesFilter && elementFilter != null)
            {
                passesFilter = elementFilter.PassesFilter(element);
            }

            return passesFilter;
        }
    }
}
