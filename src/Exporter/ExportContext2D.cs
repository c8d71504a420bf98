/*
 * Collects line and annotation output for one view from the Revit 2D export walk, keeping stacks
 * of documents, transforms and element wrappers that follow links and instances. Line and polyline
 * segments of non-annotation elements go into a model-geometry line mesh. Annotation elements add
 * their curves and text as lines and their visible faces as triangles. Start must run first, since
 * it picks the view, builds the line converter and creates the three meshes with a black custom
 * lines material. Finish flattens all three meshes onto the crop box plane, sets plan-view heights
 * to the level elevation, clips only the model lines, moves everything by the project-location
 * inverse and hands two named elements to the nodes collector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RepoFileExporter.dataStructures.Geometry;
using TordaTro.Exporter.Collectors;
using TordaTro.Exporter.Collectors.MaterialCollectors;
using TordaTro.Exporter.Converters;
using TordaTro.Exporter.InputData;
using TordaTro.Exporter.Utils;
using TordaTro.Exporter.Wrappers;

namespace TordaTro.Exporter
{
    internal class ExportContext2D : IExportContext2D
    {
        #region Private fields
        private readonly Stack<Document> documentsStack;
        /// <summary>
        /// Starts empty, unlike in the 3D context, so every reader checks Any before Peek and
        /// geometry outside instances and links gets no transform.
        /// </summary>
        private readonly Stack<Transform> transformsStack;
        /// <summary>
        /// Start pushes a null sentinel here; OnText returns early while it is on top.
        /// </summary>
        private readonly Stack<ElementWrapper2D> elementWrappersStack;
        private readonly MaterialsCollector materialCollector;

        private readonly ExportInputData exportInputData;
        private readonly Transform projectTransformInverse;
        private readonly TotalNodesCollector totalNodesCollector;
        /// <summary>
        /// Built in Start because it needs the view chosen there.
        /// </summary>
        private LineConverter lineConverter;

        private readonly TextConverter textConverter;
        private View viewToExport;
        /// <summary>
        /// The three meshes below fill up during the walk and are finished together in Finish; the
        /// two line meshes share the black lines material, while the triangle mesh uses material
        /// index -1.
        /// </summary>
        private MeshWrapper geometryLinesMesh;
        private MeshWrapper annotationsLinesMesh;
        private MeshWrapper annotationsTrianglesMesh;
        /// <summary>
        /// Stays -1 until Start registers the custom material.
        /// </summary>
        private int linesMaterialId = -1;
        #endregion

        public ExportContext2D(ExportInputData exportInputData, TotalNodesCollector totalNodesCollector, MaterialsCollector materialsCollector)
        {
            documentsStack = new Stack<Document>();
            transformsStack = new Stack<Transform>();
            elementWrappersStack = new Stack<ElementWrapper2D>();
            materialCollector = materialsCollector;

            this.exportInputData = exportInputData;
            projectTransformInverse = exportInputData.ActiveDocument.ActiveProjectLocation.GetTotalTransform().Inverse;
            this.totalNodesCollector = totalNodesCollector;

            textConverter = new TextConverter();

            // Link callbacks push above this entry, and elements resolve in whichever document is
            // on top.
            documentsStack.Push(exportInputData.ActiveDocument);
        }

        public bool Start()
        {
            elementWrappersStack.Push(null);

            // The root node is added only when the nodes collector does not already have one.
            if (!totalNodesCollector.IsRootNodeAdded)
                totalNodesCollector.AddRootNode(documentsStack.Peek());

            viewToExport = exportInputData.GetTopViewToExport();
            lineConverter = new LineConverter(exportInputData.ActiveDocument, viewToExport);
            // Registers a black custom material whose id both line meshes share.
            linesMaterialId = materialCollector.AddCustomMaterial(new Color(0, 0, 0), 0, 0, true);
            geometryLinesMesh = new MeshWrapper(linesMaterialId, Primitive.Lines);
            annotationsLinesMesh = new MeshWrapper(linesMaterialId, Primitive.Lines);
            annotationsTrianglesMesh = new MeshWrapper(-1, Primitive.Triangles);

            return true;
        }

        public void Finish()
        {
            // A hidden crop box is switched on and then off again, each change in its own
            // transaction, so it ends hidden before CropBox is read below.
            if (!viewToExport.CropBoxVisible)
            {
                SetCropBoxVisibility(true);
                SetCropBoxVisibility(false);
            }

            // Each mesh is flattened with the crop box transform before any other step.
            GeometryUtils.FlattenVerticesOn2DBoundingBox(geometryLinesMesh.Vertices, viewToExport.CropBox.Transform);
            GeometryUtils.FlattenVerticesOn2DBoundingBox(annotationsLinesMesh.Vertices, viewToExport.CropBox.Transform);
            GeometryUtils.FlattenVerticesOn2DBoundingBox(annotationsTrianglesMesh.Vertices, viewToExport.CropBox.Transform);

            // For a plan view with an associated level, every vertex's Z is then replaced by that
            // level's project elevation; other views keep the flattened heights.
            if (viewToExport is ViewPlan viewPlan && viewPlan.GenLevel is not null)
            {
                geometryLinesMesh.Vertices.ForEach(v => v.Position = new XYZ(v.Position.X, v.Position.Y, viewPlan.GenLevel.ProjectElevation));
                annotationsLinesMesh.Vertices.ForEach(v => v.Position = new XYZ(v.Position.X, v.Position.Y, viewPlan.GenLevel.ProjectElevation));
                annotationsTrianglesMesh.Vertices.ForEach(v => v.Position = new XYZ(v.Position.X, v.Position.Y, viewPlan.GenLevel.ProjectElevation));
            }

            // Only the model lines are clipped to the crop box; the annotation meshes stay whole.
            GeometryUtils.ClipLinesMeshWrapper(viewToExport.CropBox, geometryLinesMesh, true);

            // The project-location inverse is applied last, after flattening and clipping against
            // the crop box.
            GeometryUtils.TransformMesh(projectTransformInverse, ref geometryLinesMesh);
            GeometryUtils.TransformMesh(projectTransformInverse, ref annotationsLinesMesh);
            GeometryUtils.TransformMesh(projectTransformInverse, ref annotationsTrianglesMesh);

            // Both outputs are wrapped as named elements built from a string and passed with the
            // exported view to the nodes collector.
            var linesElement = new ElementWrapper("Model Geometry");
            linesElement.GeometryWrapper.AddMeshWrapper(geometryLinesMesh);
            totalNodesCollector.Process2DElement(linesElement, viewToExport, linesElement.GeometryWrapper);

            var annotationsElement = new ElementWrapper("Annotations");
            annotationsElement.GeometryWrapper.AddMeshWrapper(annotationsLinesMesh);
            annotationsElement.GeometryWrapper.AddMeshWrapper(annotationsTrianglesMesh);
            totalNodesCollector.Process2DElement(annotationsElement, viewToExport, annotationsElement.GeometryWrapper);
        }

        public bool IsCanceled() => exportInputData.CancelationHandler.IsExportCanceled;

        public RenderNodeAction OnElementBegin2D(ElementNode node)
        {
            var renderNodeAction = RenderNodeAction.Proceed;

            // Same pattern as the 3D context: invalid ids and skipped wrappers return Skip, and
            // only kept wrappers are pushed.
            if (node.ElementId == ElementId.InvalidElementId)
                renderNodeAction = RenderNodeAction.Skip;
            else
            {
                var element = documentsStack.Peek().GetElement(node.ElementId);
                var elementWrapper = new ElementWrapper2D(element, viewToExport);

                if (elementWrapper.IsSkipped)
                    renderNodeAction = RenderNodeAction.Skip;
                else
                    elementWrappersStack.Push(elementWrapper);
            }

            return renderNodeAction;
        }

        public void OnElementEnd2D(ElementNode node)
        {
            var elementWrapper = elementWrappersStack.Peek();

            // The id check keeps the end callback of a skipped element from popping its enclosing
            // element.
            if (elementWrapper is not null && elementWrapper.ElementId == node.ElementId)
                elementWrappersStack.Pop();
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Only annotation faces are stored here; model elements contribute through the segment
            // callbacks.
            if (IsAnnotation(elementWrappersStack.Peek().Element))
            {
                var triangleMesh = node.GetFace().Triangulate();

                // A face whose triangulation is not visible is skipped.
                if (triangleMesh.Visibility != Visibility.Visible)
                    return RenderNodeAction.Skip;

                // The top of the transform stack is every enclosing instance and link transform
                // composed, as in the 3D context.
                if (transformsStack.Any())
                    triangleMesh = triangleMesh.get_Transformed(transformsStack.Peek());

                // Triangle indices are local to this triangulation, so each is offset by the
                // vertex count before appending; with 10 vertices already present, triangle
                // (0,1,2) becomes (10,11,12).
                var initialVerticesIndex = annotationsTrianglesMesh.Vertices.Count;
                // Every vertex takes the view direction as its normal.
                annotationsTrianglesMesh.Vertices.AddRange(triangleMesh.Vertices.ToList().ConvertAll(v => new DataStructures.Vertex(new XYZ(v.X, v.Y, v.Z), viewToExport.ViewDirection, null)));

                for (var i = 0; i < triangleMesh.NumTriangles; i++)
                {
                    MeshTriangle triangle = triangleMesh.get_Triangle(i);
                    annotationsTrianglesMesh.Faces.Add(new DataStructures.Face((int)triangle.get_Index(0) + initialVerticesIndex, (int)triangle.get_Index(1) + initialVerticesIndex, (int)triangle.get_Index(2) + initialVerticesIndex));
                }
            }

            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnCurve(CurveNode node)
        {
            // Annotation curves go to the annotation line mesh with their line pattern id; curves
            // of other elements are not stored here.
            if (IsAnnotation(elementWrappersStack.Peek().Element))
            {
                var curve = node.GetCurve();
                lineConverter.AddVerticesFromCurve(curve, annotationsLinesMesh, node.LineProperties.PatternId.IntegerValue);
            }

            return RenderNodeAction.Proceed;
        }

        public void OnLineSegment(LineSegment segment)
        {
            // Model segments are stored as two new vertices joined by one face, without applying
            // the transform stack.
            if (!IsAnnotation(elementWrappersStack.Peek().Element))
            {
                var startIndex = geometryLinesMesh.Vertices.Count;
                geometryLinesMesh.Vertices.Add(new DataStructures.Vertex(segment.StartPoint));
                geometryLinesMesh.Vertices.Add(new DataStructures.Vertex(segment.EndPoint));
                geometryLinesMesh.Faces.Add(new DataStructures.Face(startIndex, startIndex + 1));
            }
        }

        public void OnPolylineSegments(PolylineSegments segments)
        {
            if (!IsAnnotation(elementWrappersStack.Peek().Element))
            {
                var startIndex = geometryLinesMesh.Vertices.Count;
                // For three points starting at index s this adds four vertices with faces (s,s+1)
                // and (s+2,s+3); fewer than two points add nothing.
                var vertices = segments.GetVertices();

                // Each segment duplicates its shared endpoint, so n points produce 2(n-1)
                // vertices, and each face joins its own segment's two vertices.
                for (var i = 0; i < vertices.Count - 1; i++)
                {
                    geometryLinesMesh.Vertices.Add(new DataStructures.Vertex(vertices[i]));
                    geometryLinesMesh.Vertices.Add(new DataStructures.Vertex(vertices[i + 1]));
                    geometryLinesMesh.Faces.Add(new DataStructures.Face(startIndex + 2 * i, startIndex + 2 * i + 1));
                }
            }
        }

        public void OnText(TextNode node)
        {
            // Text that arrives while no kept element is on the stack is ignored.
            if (elementWrappersStack.Peek() is null)
                return;

            Transform transformBasis = null;

            if (transformsStack.Any())
            {
                transformBasis = transformsStack.Peek();
                // Dividing the basis by the transform's scale keeps rotation and origin but drops
                // scaling; a scale of 2 gives a factor of 0.5. With no transform on the stack,
                // null is passed.
                transformBasis = transformBasis.ScaleBasis(1.0 / transformBasis.Scale);
            }

            var textMesh = textConverter.GetGeometryFromTextNode(node, transformBasis);
            // Text faces are index pairs into the text mesh, so each index is shifted by the
            // vertex count taken before appending.
            var startIndex = annotationsLinesMesh.Vertices.Count;
            annotationsLinesMesh.Vertices.AddRange(textMesh.Vertices);

            foreach (var face in textMesh.Faces)
                annotationsLinesMesh.Faces.Add(new DataStructures.Face(startIndex + face.Index0, startIndex + face.Index1));
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Applies the input data's level of detail to the walk.
            node.LevelOfDetail = exportInputData.LevelOfDetail;
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            var transform = node.GetTransform();

            // Composes onto the parent transform, so nested instances accumulate placement.
            transformsStack.Push(transformsStack.Any() ? transformsStack.Peek() * transform : transform);

            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node) => transformsStack.Pop();

        /// <summary>
        /// An element counts as an annotation when its category type is Annotation, or when it has
        /// an analytical-model category named Views; an element without a category never counts.
        /// </summary>
        private bool IsAnnotation(Element element)
        {
            var isAnnotation = false;

            if (element.Category is not null)
            {
                var isAnnotationCategory = element.Category.CategoryType == CategoryType.Annotation;
                var isTextCategory = element.Category.CategoryType == CategoryType.AnalyticalModel && element.Category.Name == "Views";

                isAnnotation = isAnnotationCategory || isTextCategory;
            }

            return isAnnotation;
        }

        private void SetCropBoxVisibility(bool visible)
        {
            // Changing CropBoxVisible needs an open transaction. Any failure rolls back a started
            // transaction and is swallowed, so visibility may simply stay unchanged.
            using (var tr = new Transaction(documentsStack.Peek()))
            {
                try
                {
                    tr.Start("Setting Crop Box Visibility");

                    viewToExport.CropBoxVisible = visible;

                    tr.Commit();
                }
                catch (Exception)
                {
                    if (tr.GetStatus() == TransactionStatus.Started)
                        tr.RollBack();
                }
            }
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Elements inside the link are then looked up in the linked document, and the link
            // transform composes onto any enclosing transform.
            var linkedDocument = node.GetDocument();

            documentsStack.Push(linkedDocument);
            totalNodesCollector.AddLinkDocument(linkedDocument);
            transformsStack.Push(transformsStack.Any() ? transformsStack.Peek().Multiply(node.GetTransform()) : node.GetTransform());

            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            documentsStack.Pop();
            transformsStack.Pop();
            // Undoes the three pushes made in OnLinkBegin.
            totalNodesCollector.RemoveLastDocument();
        }

        public void OnRPC(RPCNode node)
        { }

        public void OnLight(LightNode node)
        { }

        public void OnMaterial(MaterialNode node)
        { }

        public void OnPolymesh(PolymeshTopology node)
        { }

        public void OnViewEnd(ElementId elementId)
        { }

        /// <summary>
        /// The 3D element callback skips every element; element tracking here runs through the 2D
        /// element callbacks.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId) => RenderNodeAction.Skip;

        public void OnElementEnd(ElementId elementId)
        { }

        public void OnFaceEnd(FaceNode node)
        { }

        public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node) => RenderNodeAction.Proceed;

        public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node) => RenderNodeAction.Proceed;

        public RenderNodeAction OnPolyline(PolylineNode node) => RenderNodeAction.Skip;
    }
}
