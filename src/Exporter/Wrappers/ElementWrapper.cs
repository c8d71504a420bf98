/*
 * Wraps a Revit element together with the view it is read in and an empty GeometryWrapper, and
 * decides whether the element is skipped. The 2D subclass swaps the Level and Opening rules for a
 * category-name rule.
 */
using Autodesk.Revit.DB;

namespace TordaTro.Exporter.Wrappers
{
    internal class ElementWrapper
    {
        protected readonly View view;

        internal ElementWrapper(Element element, View activeView)
        {
            Element = element;
            view = activeView;
            GeometryWrapper = new GeometryWrapper();
            ElementName = element?.Name;
        }

        /// <summary>
        /// No element or view is set, so IsSkipped is true and ElementId is null.
        /// </summary>
        internal ElementWrapper(string elementName)
        {
            ElementName = elementName;
            GeometryWrapper = new GeometryWrapper();
        }

        internal string ElementName { get; }

        internal Element Element { get; }

        internal ElementId ElementId => Element?.Id;

        internal bool IsRPCGeometryPresent { get; set; }

        internal GeometryWrapper GeometryWrapper { get; set; }

        internal virtual bool IsSkipped => Element == null || view == null || Element.IsHidden(view) || Element is Level || Element is Opening;

        internal bool IsCurve => Element is ModelCurve;
    }

    internal class ElementWrapper2D : ElementWrapper
    {
        internal ElementWrapper2D(Element element, View activeView) : base(element, activeView)
        {
        }

        /// <summary>
        /// Matched by exact category name; an element with no category is not skipped by this rule.
        /// </summary>
        internal override bool IsSkipped => Element == null || view == null || Element.IsHidden(view) || Element.Category?.Name == "Color Fill Legends";
    }
}
