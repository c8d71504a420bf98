/*
 * Builds the export scene tree by adding nodes through the data exporter, which returns each new
 * node's index for use as a parent. Model elements go under the root, then their level, then a
 * category node for that level. 2D elements go under the 2D views root, then a view-type node,
 * then a view node. Dictionaries hold the index of each level, category, view type and view node
 * already added, so each is created once, when first needed. A node takes its parent index when it
 * is created, so both root indices must be set before the first element that uses them.
 */
namespace TordaTro.Exporter.Collectors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using RepoFileExporter;
    using RepoFileExporter.dataStructures;
    using repoInterface;
    using Wrappers;
    using Units = repoInterface.Units;
    
    internal class NodesFromDocumentCollector
    {
        /// <summary>
        /// Stands for a root index that has not been set; the two Is…Present properties compare
        /// against it.
        /// </summary>
        private const int invalidNodeIndex = -1;
        private const string noLevelName = "Layer Default";
        /// <summary>
        /// Filled once in the constructor, with InvalidElementId mapped to noLevelName for elements
        /// on no level.
        /// </summary>
        private readonly Dictionary<ElementId, string> levelIdToLevelNameMap;
        private readonly Dictionary<ElementId, int> levelIdToAddedNodeIndexMap;
        private readonly Dictionary<string, int> viewTypeToNodeIndexMap;
        private readonly Dictionary<ElementId, int> viewIdToNodeIndexMap;
        /// <summary>
        /// The key combines level id and category name, so one category gets a separate node under
        /// each level.
        /// </summary>
        private readonly Dictionary<string, int> categoryIdToAddedNodeIndexMap;
        /// <summary>
        /// Counts how many times each name has been handed out, shared by 2D and model elements.
        /// </summary>
        private readonly Dictionary<string, int> nodeNameToCounterMap;
        private readonly AbstractDataExporter dataExporter;
        private readonly Units destUnits;
        private int rootNodeIndex;
        private int views2DRootNodeIndex;

        public NodesFromDocumentCollector(AbstractDataExporter dataExporter, Document document, Units destUnits, int rootNodeIndex = invalidNodeIndex, int views2DRootNodeIndex = invalidNodeIndex)
        {
            this.levelIdToLevelNameMap = new Dictionary<ElementId, string>();
            this.levelIdToAddedNodeIndexMap = new Dictionary<ElementId, int>();
            this.viewIdToNodeIndexMap = new Dictionary<ElementId, int>();
            this.viewTypeToNodeIndexMap = new Dictionary<string, int>();
            this.categoryIdToAddedNodeIndexMap = new Dictionary<string, int>();
            this.nodeNameToCounterMap = new Dictionary<string, int>();
            this.dataExporter = dataExporter;
            this.destUnits = destUnits;
            this.Document = document;
            this.rootNodeIndex = rootNodeIndex;
            this.views2DRootNodeIndex = views2DRootNodeIndex;
            this.CollectLevels();
        }
        
        public bool IsRootIndexPresent { get { return this.rootNodeIndex != invalidNodeIndex;} }
       
        public bool Is2DViewsRootIndexPresent { get { return this.views2DRootNodeIndex != invalidNodeIndex;} }

        public Document Document { get; }

        /// <summary>
        /// Only nodes added after this call use the new index; level nodes that already exist keep
        /// their parent.
        /// </summary>
        public void SetRootNodeIndex(int rootNodeIndex)
        {
            this.rootNodeIndex = rootNodeIndex;
        }

        public void Process2DElement(ElementWrapper elementWrapper, View view, GeometryWrapper geometryWrapper)
        {
            // View type and view nodes are created the first time they are needed; the lookups
            // after each add then always find the entry.
            if (!this.viewTypeToNodeIndexMap.ContainsKey(view.ViewType.ToString()))
            {
                this.AddViewTypeNode(view);
            }
            this.viewTypeToNodeIndexMap.TryGetValue(view.ViewType.ToString(), out int viewTypeNodeIndex);

            if (!this.viewIdToNodeIndexMap.ContainsKey(view.Id))
            {
                this.AddViewNode(view, viewTypeNodeIndex);
            }
            this.viewIdToNodeIndexMap.TryGetValue(view.Id, out int viewNodeIndex);

            // The element node carries no geometry or parameters, and each mesh with at least one
            // face becomes an unnamed child node.
            var elementNodeIndex = this.dataExporter.AddNode(this.GetNodeName(elementWrapper.ElementName), viewNodeIndex);

            foreach (var meshWrapper in geometryWrapper.MeshWrappers)
            {
                if (meshWrapper.Faces.Count <= 0)
                {
                    continue;
                }

                this.dataExporter.AddNode(string.Empty,
                    elementNodeIndex,
                    null,
                    meshWrapper.ConvertToGeometry(this.destUnits));
            }
        }

        public void ProcessElement(Element element, GeometryWrapper geometryWrapper, Dictionary<string, RepoVariant> elementParameters)
        {
            // Level and category nodes are created before the element node because the element
            // node's parent index comes from them.
            if (!this.levelIdToAddedNodeIndexMap.ContainsKey(element.LevelId))
            {
                this.AddLevelNode(element);
            }
            if (element.Category == null)
            {
                throw new Exception("Element category is null");
            }
            string categoryId = this.GetCategoryId(element);
            if (!this.categoryIdToAddedNodeIndexMap.ContainsKey(categoryId))
            {
                this.AddCategoryNode(categoryId, element);
            }

            int categoryNodeIndex = this.categoryIdToAddedNodeIndexMap[categoryId];
            string nodeName = this.GetNodeName(element.Name);

            // With no meshes the node has no geometry, and with one mesh the geometry goes on the
            // element node itself. With more than one, the element node holds the parameters and
            // each mesh becomes an unnamed child that carries the same parameter map.
            if (geometryWrapper.MeshWrappers.Count <= 1)
            {
                var geometry = geometryWrapper.MeshWrappers.Count == 1
                    ? geometryWrapper.MeshWrappers.FirstOrDefault().ConvertToGeometry(this.destUnits)
                    : null;
                this.dataExporter.AddNode(nodeName, categoryNodeIndex, null, geometry, elementParameters);
            }
            else
            {
                var elementNodeIndex = this.dataExporter.AddNode(nodeName, categoryNodeIndex, null, null ,elementParameters);

                foreach (var meshWrapper in geometryWrapper.MeshWrappers)
                {
                    this.dataExporter.AddNode(string.Empty,
                        elementNodeIndex,
                        null,
                        meshWrapper.ConvertToGeometry(this.destUnits),
                        elementParameters
                        );
                }
            }
        }

        private void CollectLevels()
        {
            this.levelIdToLevelNameMap.Add(ElementId.InvalidElementId, noLevelName);
            // Only Level elements are listed, so an element's LevelId must be one of them or
            // InvalidElementId for the name lookup in AddLevelNode to succeed.
            foreach (Level element in new FilteredElementCollector(this.Document).OfClass(typeof(Level)))
            {
                this.levelIdToLevelNameMap.Add(element.Id, element.Name); 
            }
        }
        
        private void AddLevelNode(Element element)
        {
            // The parent is whatever rootNodeIndex holds when the level is first seen.
            this.levelIdToAddedNodeIndexMap.Add(element.LevelId, this.dataExporter.AddNode(this.levelIdToLevelNameMap[element.LevelId], this.rootNodeIndex));
        }

        public void Add2DViewsRootNode()
        {
            // Must run before the first Process2DElement call, or view type nodes are added with
            // invalidNodeIndex (-1) as their parent.
            this.views2DRootNodeIndex = this.dataExporter.AddNode("2D Views", this.rootNodeIndex);
        }

        private void AddViewTypeNode(View view)
        {
            var viewTypeNodeIndex = this.dataExporter.AddNode(view.ViewType.ToString(), this.views2DRootNodeIndex);
            this.viewTypeToNodeIndexMap.Add(view.ViewType.ToString(), viewTypeNodeIndex);
        }

        private void AddViewNode(View view, int viewTypeIndex)
        {
            var viewNodeIndex = this.dataExporter.AddNode(view.Name, viewTypeIndex);
            this.viewIdToNodeIndexMap.Add(view.Id, viewNodeIndex);
        }

        private void AddCategoryNode(string categoryId, Element element)
        {
            // The level entry already exists here because ProcessElement adds the level first.
            this.categoryIdToAddedNodeIndexMap.Add(categoryId, this.dataExporter.AddNode(element.Category.Name, this.levelIdToAddedNodeIndexMap[element.LevelId]));
        }


        private string GetCategoryId(Element element)
        {
            // For example, an element on level 311 in Walls gives "311:Walls", and one on no level
            // gives "-1:Walls".
            return $"{element.LevelId}:{element.Category.Name}";
        }

        private string GetNodeName(string elementName)
        {
            // A name not seen before reads as 0 and becomes 1, which keeps the plain name, so
            // three "Door" elements become "Door", "Door_2" and "Door_3".
            this.nodeNameToCounterMap.TryGetValue(elementName, out int nameCounter);
            this.nodeNameToCounterMap[elementName] = ++nameCounter;
            return elementName + (nameCounter > 1 ? "_" + nameCounter : "");
        }
    }
}
