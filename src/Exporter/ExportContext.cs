/*
 * Turns the Revit custom-export walk of a 3D view into exported nodes. Callbacks arrive as a
 * nested walk of links, instances, elements, materials and polymeshes, and the class mirrors that
 * nesting with parallel stacks of documents, composed transforms, element wrappers and
 * per-document collectors. Polymesh data streams into the current element's wrapper, and the
 * current material picks the target mesh. When an element ends, one without faces falls back to
 * decal, RPC or model-curve conversion, and any geometry it ends up with goes to the shared nodes
 * collector with its BIM data. Link callbacks push and pop one entry on each per-document stack,
 * keeping the stacks aligned.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PluginResources;
using RepoFileExporter.dataStructures;
using RepoFileExporter.dataStructures.Geometry;
using TordaTro.Exporter.Collectors;
using TordaTro.Exporter.Collectors.MaterialCollectors;
using TordaTro.Exporter.Converters;
using TordaTro.Exporter.InputData;
using TordaTro.Exporter.Utils;
using TordaTro.Exporter.Wrappers;

namespace TordaTro.Exporter
{
    internal class ExportContext : IExportContext
    {
        #region Private fields
        /// <summary>
        /// The active document sits at the bottom from construction, and each link pushes its own
        /// document on top, so element ids resolve in the document being walked.
        /// </summary>
        private readonly Stack<Document> documentsStack;
        /// <summary>
        /// The top holds the project-location inverse composed with every enclosing link and
        /// instance transform; Start pushes the base entry.
        /// </summary>
        private readonly Stack<Transform> transformsStack;
        /// <summary>
        /// Start pushes a null at the bottom so Peek in OnElementEnd never meets an empty stack;
        /// skipped elements are never pushed.
        /// </summary>
        private readonly Stack<ElementWrapper> elementWrappersStack;
        /// <summary>
        /// One collector of each kind per document on documentsStack, pushed and popped in step
        /// with it.
        /// </summary>
        private readonly Stack<BIMDataCollector> bimDataCollectorsStack;
        private readonly Stack<DecalMaterialsCollector> decalMaterialsCollectorsStack;

        private readonly ExportInputData exportInputData;
        /// <summary>
        /// Inverse of the active project location's total transform; it is the base of every
        /// composed transform and is also handed to the RPC converter.
        /// </summary>
        private readonly Transform projectTransformInverse;
        private readonly MaterialsCollector materialCollector;
        private readonly TotalNodesCollector totalNodesCollector;

        private readonly RPCConverter rpcConverter;
        private readonly DecalConverter decalConverter;
        private readonly LineConverter lineConverter;
        #endregion

        public ExportContext(ExportInputData exportInputData, TotalNodesCollector totalNodesCollector, MaterialsCollector materialsCollector)
        {
            documentsStack = new Stack<Document>();
            transformsStack = new Stack<Transform>();
            elementWrappersStack = new Stack<ElementWrapper>();
            bimDataCollectorsStack = new Stack<BIMDataCollector>();
            decalMaterialsCollectorsStack = new Stack<DecalMaterialsCollector>();

            this.exportInputData = exportInputData;

            projectTransformInverse = exportInputData.ActiveDocument.ActiveProjectLocation.GetTotalTransform().Inverse;
            materialCollector = materialsCollector;
            this.totalNodesCollector = totalNodesCollector;

            // The active view is cast to View3D, so any other view type throws an
            // InvalidCastException here.
            rpcConverter = new RPCConverter((View3D)exportInputData.ActiveView, projectTransformInverse);
            decalConverter = new DecalConverter((View3D)exportInputData.ActiveView);
            lineConverter = new LineConverter(exportInputData.ActiveDocument, exportInputData.ActiveView);

            // Start peeks this entry to register the root node and build the first pair of
            // collectors.
            documentsStack.Push(exportInputData.ActiveDocument);
        }

        public bool Start()
        {
            transformsStack.Push(projectTransformInverse);
            elementWrappersStack.Push(null);

            totalNodesCollector.AddRootNode(documentsStack.Peek());
            bimDataCollectorsStack.Push(new BIMDataCollector(documentsStack.Peek()));
            decalMaterialsCollectorsStack.Push(new DecalMaterialsCollector(exportInputData.RepoExporter, documentsStack.Peek()));

            return true;
        }

        public void Finish()
        {
            // Pops the base entries pushed by the constructor and Start; the null element sentinel
            // is left on its stack.
            documentsStack.Pop();
            transformsStack.Pop();
            bimDataCollectorsStack.Pop();
            decalMaterialsCollectorsStack.Pop();

            // Checked once after the whole walk, so a single warning covers every material that
            // fell back to a default.
            if (materialCollector.AreSomeMaterialsSkipped)
                Utility.ShowError("Failed to export some materials.\nDefault materials were used", "Export Warning");
        }

        public bool IsCanceled() => exportInputData.CancelationHandler.IsExportCanceled;

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            var renderNodeAction = RenderNodeAction.Proceed;

            // Invalid ids are skipped outright; otherwise the element is looked up in the top
            // document, which is the linked document inside a link.
            if (elementId == ElementId.InvalidElementId)
                renderNodeAction = RenderNodeAction.Skip;
            else
            {
                var element = documentsStack.Peek().GetElement(elementId);
                var elementWrapper = new ElementWrapper(element, exportInputData.ActiveView);

                // A skipped wrapper is not pushed, which is why OnElementEnd compares ids before
                // popping.
                if (elementWrapper.IsSkipped)
                    renderNodeAction = RenderNodeAction.Skip;
                else
                    elementWrappersStack.Push(elementWrapper);
            }

            return renderNodeAction;
        }

        public void OnElementEnd(ElementId elementId)
        {
            var elementWrapper = elementWrappersStack.Peek();

            // The id check keeps the end callback of a skipped element from popping the wrapper of
            // an enclosing element.
            if (elementWrapper is not null && elementWrapper.ElementId == elementId)
            {
                elementWrappersStack.Pop();

                // An element with no polymesh faces tries decal, then RPC, then model-curve
                // conversion, and only the first branch that matches runs.
                if (!elementWrapper.GeometryWrapper.IsAnyFacePresent)
                {
                    MeshWrapper meshWrapper = null;

                    if (decalMaterialsCollectorsStack.Peek().IsDecalElement(elementWrapper.Element))
                    {
                        var decalMaterialIndex = decalMaterialsCollectorsStack.Peek().GetDecalMaterialIndex(elementWrapper.Element);
                        // Decals take the current composed transform, while RPC conversion relies
                        // on the project inverse its converter received at construction.
                        var transform = transformsStack.Peek();
                        meshWrapper = decalConverter.ConvertDecal(elementWrapper.Element, transform, decalMaterialIndex);
                    }
                    else if (elementWrapper.IsRPCGeometryPresent)
                    {
                        var rpcMaterialIndex = materialCollector.GetRPCMaterialIndex(elementWrapper.Element);
                        meshWrapper = rpcConverter.ConvertRPC(elementWrapper.Element, rpcMaterialIndex);
                    }
                    else if (elementWrapper.Element is ModelCurve modelCurve)
                    {
                        var materialIndex = materialCollector.GetCurveMaterialIndex(modelCurve, modelCurve.GeometryCurve);
                        // When no material stands behind the index, -1 is passed as the line
                        // pattern id.
                        var linepatternId = materialCollector.GetMaterialFromIndex(materialIndex)?.LinePatternId ?? -1;

                        meshWrapper = new MeshWrapper(materialIndex, Primitive.Lines);
                        lineConverter.AddVerticesFromCurve(modelCurve.GeometryCurve, meshWrapper, linepatternId);
                        // Curve vertices are built in the element's own coordinates and then moved
                        // by the composed transform.
                        GeometryUtils.TransformMesh(transformsStack.Peek(), ref meshWrapper);
                    }

                    if (meshWrapper is not null)
                        elementWrapper.GeometryWrapper = new GeometryWrapper(meshWrapper);
                }

                // Tested again so that a fallback mesh also counts; an element still without faces
                // produces no node.
                if (elementWrapper.GeometryWrapper.IsAnyFacePresent)
                {
                    var bimData = bimDataCollectorsStack.Peek().GetBIMData(elementWrapper.Element);

                    totalNodesCollector.ProcessElement(elementWrapper.Element, elementWrapper.GeometryWrapper, bimData);
                }
            }
        }

        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;

        public void OnFaceEnd(FaceNode node)
        {
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Instances nest, so the parent's composed transform is multiplied by this instance's
            // own transform.
            transformsStack.Push(transformsStack.Peek() * node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node) => transformsStack.Pop();

        public void OnLight(LightNode node)
        { }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Entries pushed here on all four per-document stacks are removed again in OnLinkEnd.
            transformsStack.Push(transformsStack.Peek().Multiply(node.GetTransform()));

            var linkDocument = node.GetDocument();

            documentsStack.Push(linkDocument);
            totalNodesCollector.AddLinkDocument(linkDocument);
            bimDataCollectorsStack.Push(new BIMDataCollector(linkDocument));
            decalMaterialsCollectorsStack.Push(new DecalMaterialsCollector(exportInputData.RepoExporter, linkDocument));

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            documentsStack.Pop();
            transformsStack.Pop();
            totalNodesCollector.RemoveLastDocument();
            bimDataCollectorsStack.Pop();
            decalMaterialsCollectorsStack.Pop();
        }

        public void OnMaterial(MaterialNode node)
        {
            // A material is processed only when it changes for this document and element, first
            // for decals and then for the main material list.
            if (!materialCollector.IsCurrent(node, documentsStack.Peek(), elementWrappersStack.Peek().ElementId))
            {
                decalMaterialsCollectorsStack.Peek().ProcessDecalMaterial(node);
                materialCollector.ProcessMaterial(node, documentsStack.Peek(), elementWrappersStack.Peek().Element);
            }
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            // Writes into the mesh for the collector's last material index, so each polymesh lands
            // under the material processed most recently before it.
            var meshWrapper = elementWrappersStack.Peek().GeometryWrapper.GetMeshWrapper(materialCollector.LastMaterialIndex);
            var textureTransform = materialCollector.GetTextureTransform(materialCollector.LastMaterialIndex);
            var polymeshConverter = new PolymeshTopologyConverter(meshWrapper, node, transformsStack.Peek(), textureTransform);

            polymeshConverter.ProcessPolymesh();
        }

        /// <summary>
        /// This only flags the element; the RPC mesh is built in OnElementEnd when no faces were
        /// gathered.
        /// </summary>
        public void OnRPC(RPCNode node) => elementWrappersStack.Peek().IsRPCGeometryPresent = true;

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Applies the input data's level of detail to the tessellation of the walk.
            node.LevelOfDetail = exportInputData.LevelOfDetail;
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        { }
    }
}
