/*
 * Builds the exporter's node tree, with one node per document and link nodes beneath the root.
 * Elements go to a per-document NodesFromDocumentCollector kept on a stack. AddRootNode must run
 * first. When the host has a loaded Revit link, it also creates a child node for the host, so the
 * host and its links sit side by side under the root. AddLinkDocument pushes a collector per link
 * and RemoveLastDocument pops it, so elements reach the most recently pushed document. A link's
 * node is created when its first element arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RepoFileExporter;
using RepoFileExporter.dataStructures;
using TordaTro.Exporter.Wrappers;
using ElementWrapper = TordaTro.Exporter.Wrappers.ElementWrapper;

namespace TordaTro.Exporter.Collectors 
{
    internal class TotalNodesCollector
    {
        /// <summary>
        /// Paths of link documents; membership decides the "Link - " prefix of the node name.
        /// </summary>
        private readonly HashSet<string> linkDocuments;
        /// <summary>
        /// The top collector belongs to the document currently being traversed.
        /// </summary>
        private readonly Stack<NodesFromDocumentCollector> nodesCollectors;
        private readonly AbstractDataExporter dataExporter;
        private readonly repoInterface.Units destUnits;
        /// <summary>
        /// Top-level node index; parent of every link node and, when links exist, of the host's own
        /// node.
        /// </summary>
        private int rootNodeIndex;
        internal bool IsRootNodeAdded { get; private set; }

        internal TotalNodesCollector(AbstractDataExporter dataExporter, repoInterface.Units destUnits)
        {
            linkDocuments = new HashSet<string>();
            nodesCollectors = new Stack<NodesFromDocumentCollector>();
            this.dataExporter = dataExporter;
            this.destUnits = destUnits;
        }

        /// <summary>
        /// May be called once only; a second call throws.
        /// </summary>
        internal void AddRootNode(Document document)
        {
            if (IsRootNodeAdded)
            {
                throw new Exception("Root node is already added");
            }

            
            // Parent -1 makes this the top-level node.
            rootNodeIndex = AddDocumentNode(document, -1);
            IsRootNodeAdded = true;

            
            if (AreLinkDocumentsPresent(document))
            {
                // With links loaded, host elements go under a second node named after the host, so
                // the root groups host and links equally.
                nodesCollectors.Push(new NodesFromDocumentCollector(dataExporter, document, destUnits, AddDocumentNode(document, rootNodeIndex), -1));
            }
            else
            {
                // Without links, the host's elements hang directly under the root node.
                nodesCollectors.Push(new NodesFromDocumentCollector(dataExporter, document, destUnits, rootNodeIndex, -1));
            }
        }

        internal void AddLinkDocument(Document document)
        {
            if (!IsRootNodeAdded)
            {
                // Link nodes need rootNodeIndex as their parent, so the root must exist first.
                throw new Exception("Root node is not added. You should add the root node before process any documents.");
            }

            linkDocuments.Add(document.PathName);
            // The root index starts at -1, so the link's node is created on its first element and
            // a link with no elements adds no node.
            nodesCollectors.Push(new NodesFromDocumentCollector(dataExporter, document, destUnits, -1, -1));
        }

        public void RemoveLastDocument()
        {
            // Each call must match a preceding push; popping returns traversal to the previous
            // document.
            nodesCollectors.Pop();
        }
        
        internal void Process2DElement(ElementWrapper elementWrapper, View view, GeometryWrapper geometryWrapper)
        {
            var nodesFromDocumentCollector = nodesCollectors.Peek();
            // The 2D views node is created once per document, under the document node.
            if (!nodesFromDocumentCollector.Is2DViewsRootIndexPresent)
            {
                // A link document's node is created lazily, as in ProcessElement, so the 2D views
                // node has a parent when a 2D element comes first.
                if (!nodesFromDocumentCollector.IsRootIndexPresent)
                {
                    nodesFromDocumentCollector.SetRootNodeIndex(AddDocumentNode(nodesFromDocumentCollector.Document, rootNodeIndex, linkDocuments.Contains(nodesFromDocumentCollector.Document.PathName)));
                }
                nodesFromDocumentCollector.Add2DViewsRootNode();
            }
            nodesCollectors.Peek().Process2DElement(elementWrapper, view, geometryWrapper);
        }

        internal void ProcessElement(Element element, GeometryWrapper geometryWrapper, Dictionary<string, RepoVariant> elementParameters)
        {
            var nodesFromDocumentCollector = nodesCollectors.Peek();
            // Add non root node for each link document
            if (!nodesFromDocumentCollector.IsRootIndexPresent)
            {
                // Collectors pushed by AddLinkDocument start without an index, so they reach this
                // branch on their first element and get a node under the root.
                nodesFromDocumentCollector.SetRootNodeIndex(AddDocumentNode(nodesFromDocumentCollector.Document, rootNodeIndex, linkDocuments.Contains(nodesFromDocumentCollector.Document.PathName)));
            }
            
            nodesFromDocumentCollector.ProcessElement(element, geometryWrapper, elementParameters);
        }

        private bool AreLinkDocumentsPresent(Document rootDocument)
        {
            var linkTypes = new FilteredElementCollector(rootDocument).OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkType)).ToElements();
            var linkDocumentsPresent = false;
            foreach (var linkType in linkTypes)
            {
                // Only loaded links count, and the loop stops at the first one found.
                if (linkType is RevitLinkType revitLinkType && RevitLinkType.IsLoaded(rootDocument, revitLinkType.Id)) 
                {
                    linkDocumentsPresent = true;
                    break;
                }
            }

            return linkDocumentsPresent;
        }
        
        // Add a node for the document, returns RepoFile index
        private int AddDocumentNode(Document document, int parentNodeIndex, bool isLinked = false)
        {
            
            // Uses the file name without folder or extension, so "C:\models\Tower.rvt" becomes
            // "Tower", or "Link - Tower" when linked.
            var documentName = Path.GetFileNameWithoutExtension(document.PathName);
            return dataExporter.AddNode(isLinked ? $"Link - {documentName}" : documentName, parentNodeIndex, null, null, null);
        }
    }
}
