/*
 * Gathers the graphic overrides that the active view applies to an element from three sources (per
 * element, view filter and category) and hands them to an OverriddenMaterialsAnalyzer to merge.
 * View filters are read once in the constructor, and category overrides are cached per category id
 * on first use. Because the analyzer works as a stack, element overrides are merged last and win,
 * then filter, then category.
 */
using Autodesk.Revit.DB;
using TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials.DataStructures;
using TordaTro.Exporter.Wrappers;
using System.Collections.Generic;

namespace TordaTro.Exporter.Collectors.MaterialCollectors.OverriddenMaterials
{
    class OverriddenMaterialsCollector
    {
        private readonly View activeView;

        private readonly Document document;

        private readonly ICollection<FilterWrapper> filters;

        /// <summary>
        /// Cached across calls; the analyzer only reads these instances, so one per category serves
        /// every element of it, and the filter materials are reused the same way.
        /// </summary>
        private readonly Dictionary<ElementId, OverriddenMaterial> categoryIdToOverriddenMaterialMap;

        public OverriddenMaterialsCollector(View activeView, Document document)
        {
            this.filters = new List<FilterWrapper>();
            this.categoryIdToOverriddenMaterialMap = new Dictionary<ElementId, OverriddenMaterial>();
            this.activeView = activeView;
            this.document = document;

            CollectFilters();
        }

        /// <summary>
        /// Null filter or category layers are dropped by the analyzer, so an element with neither
        /// still gets its own element overrides on the empty base.
        /// </summary>
        public OverriddenMaterialWrapper GetOverriddenMaterialWrapper(Element element)
        {
            var analyzer = new OverriddenMaterialsAnalyzer();
            analyzer.AddOverriddenMaterial(GetOverriddenMaterialFromElement(element));
            analyzer.AddOverriddenMaterial(GetOverriddenMaterialFromFilter(element));
            analyzer.AddOverriddenMaterial(GetOverriddenMaterialFromCategory(element));

            return analyzer.GetResultOverriddenMaterial();
        }

        /// <summary>
        /// Filters keep the view's order, and only ids that resolve to a ParameterFilterElement are
        /// kept.
        /// </summary>
        private void CollectFilters()
        {
            var filterIds = activeView.GetFilters();
            foreach (var filterId in filterIds)
            {
                if (document.GetElement(filterId) is ParameterFilterElement parameterFilter)
                {
                    filters.Add(new FilterWrapper(parameterFilter, new OverriddenMaterial(activeView.GetFilterOverrides(filterId), document)));
                }
            }
        }

        private OverriddenMaterial GetOverriddenMaterialFromElement(Element element)
        {
            return new OverriddenMaterial(activeView.GetElementOverrides(element.Id), document);
        }

        private OverriddenMaterial GetOverriddenMaterialFromCategory(Element element)
        {
            OverriddenMaterial overriddenMaterial = null;
            var category = element.Category;

            // https://adndevblog.typepad.com/aec/2012/06/how-to-access-the-style-of-a-revit-model-line-and-detail-line-through-api.html
            if (element is ModelLine modelLine)
            {
                // For a model line the override category is its line style's category; if the
                // style isn't a GraphicsStyle the category becomes null and no category layer is
                // added.
                category = (modelLine.LineStyle as GraphicsStyle)?.GraphicsStyleCategory;
            }

            if (category != null)
            {
                if (!categoryIdToOverriddenMaterialMap.ContainsKey(category.Id))
                {
                    categoryIdToOverriddenMaterialMap.Add(category.Id, new OverriddenMaterial(activeView.GetCategoryOverrides(category.Id), document));
                }

                overriddenMaterial = categoryIdToOverriddenMaterialMap[category.Id];
            }

            return overriddenMaterial;
        }

        /// <summary>
        /// Only the first matching filter in view order contributes; later matching filters are
        /// ignored.
        /// </summary>
        private OverriddenMaterial GetOverriddenMaterialFromFilter(Element element)
        {
            OverriddenMaterial overriddenMaterial = null;
            foreach (var filter in filters)
            {
                if (filter.PassesFilter(element))
                {
                    overriddenMaterial = filter.OverriddenMaterial;
                    break;
                }
            }

            return overriddenMaterial;
        }
    }
}
