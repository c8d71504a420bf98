using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TordaTro.Exporter.DataStructures;
using TordaTro.Exporter.Wrappers;
using Face=TordaTro.Exporter.DataStructures.Face;

namespace TordaTro.Exporter.Converters
{
    /// <summary>
    /// Perform Line Data conversions from Revit DB to <see cref="MeshWrapper"/>
    /// </summary>
    internal class LineConverter
    {
        private readonly View activeview;

        /// <summary>
        /// Collection to store the line patterns used in the current <see cref="View"/>.
        /// </summary>
        private Dictionary<ElementId, LinePattern> patternIdToLinePatternCollection;

        private readonly Document activeDocument;

        internal LineConverter(Document activeDocument, View activeview)
        {
            this.activeDocument = activeDocument;
            this.activeview = activeview;
            patternIdToLinePatternCollection = new Dictionary<ElementId, LinePattern>();
        }

        /// <summary>
        /// Gets a collection of segments from a pattern id. The segment can be
        /// a Dash, a Space or a Dot. Each one of those elements
        /// will also have a certain length. In case that the line has no pattern style, then the 
        /// segments collection will be empty, which symbolize a solid line in the line conversion algorithm.
        /// This method also manipulate the <see cref="LinePatternSegment.Length"/> in order to scale depending on
        /// the actual view scale.
        /// </summary>
        /// <param name="patternId"></param>
        /// <returns></returns>
        private List<LinePatternSegment> GetLinePatternSegments(ElementId patternId)
        {
            List<LinePatternSegment> linePatternSegments = new List<LinePatternSegment>();

            if (patternId != ElementId.InvalidElementId)
            {
                LinePattern linePattern;
                
                // Patterns are cached per id; when the lookup finds nothing, nothing is cached and
                // the same lookup runs again on the next call.
                if (!patternIdToLinePatternCollection.TryGetValue(patternId, out linePattern))
                {
                    linePattern = (activeDocument.GetElement(patternId) as LinePatternElement)?.GetLinePattern();
                    if (linePattern != null)
                    {
                        patternIdToLinePatternCollection.Add(patternId, linePattern);
                    }
                }

                var segments = linePattern?.GetSegments();

                if (segments != null)
                {
                    linePatternSegments.AddRange(segments);
                }

                // Invalid segments are dropped before the lengths are scaled.
                linePatternSegments.RemoveAll(s => s.Type == LinePatternSegmentType.Invalid); //removing invalid segments, which
                //can mess with the vertex addition.

                foreach (var lineSegment in linePatternSegments)
                {
                    //if is a dot. actually 0 would do the trick, but lets prevent
                    //crashes, like zero divisions or mesh indexing related.
                    //the less the value, the closest to zero.
                    if (lineSegment.Type == LinePatternSegmentType.Dot)
                    {
                        // A dot gets a tiny length instead of zero, so the segment loop always
                        // moves forward.
                        lineSegment.Length = 0.001;
                    }
                    //no matter the type, it has to be scaled.
                    lineSegment.Length *= activeview.Scale;
                }
            }

            return linePatternSegments;
        }

        internal MeshWrapper AddVerticesFromCurve(Curve curve, MeshWrapper meshWrapper, int patternId = -1)
        {
            // The default of -1 is the invalid element id, which gives a solid line.
            List<LinePatternSegment> linePatternSegments = GetLinePatternSegments(new ElementId(patternId));

            // An empty segment list means a solid line.
            if (linePatternSegments.Count == 0)
            {
                AddVerticesFromSolidCurve(curve, meshWrapper);
            }
            else
            {
                var tryLine = curve as Line;

                //faster check for lines (lines are always the most used in models)
                if (tryLine != null)
                {
                    AddVerticesFromSegmentedLine(tryLine, meshWrapper, linePatternSegments);
                }
                else
                {
                    AddVerticesFromSegmentedCurve(curve, meshWrapper, linePatternSegments);
                }
            }

            return meshWrapper;
        }

        /// <summary>
        /// Walks the dash pattern across each chord of the tessellation, carrying leftover dash
        /// length from one chord into the next.
        /// </summary>
        private void AddVerticesFromSegmentedCurve(Curve curve, MeshWrapper meshWrapper,
            List<LinePatternSegment> linePatternSegments)
        {
            //first lets put all the available segments to a queue
            Queue<LinePatternSegment> linePatternSegmentsQueue =
                new Queue<LinePatternSegment>(linePatternSegments);
            
            List<XYZ> tessellation = TessellateCurve(curve);

            // The queue is used as a ring: each consumed segment is enqueued again so the pattern
            // repeats.
            var currentLineSegment = linePatternSegmentsQueue.Dequeue();
            double previousDistance = 0;
            //coming from the tessellation vertex indexes are incremental
            for (int tessVertexIndex = 0; tessVertexIndex < tessellation.Count - 1; tessVertexIndex++)
            {
                //two current vertices
                XYZ tessVertexA = tessellation[tessVertexIndex];
                XYZ tessVertexB = tessellation[tessVertexIndex + 1];
                
                //calculate the AB vector and the max distance to cover between A->B
                XYZ tessABDir = tessVertexB.Subtract(tessVertexA).Normalize();
                // This equals the chord length, because the direction is the normalised chord.
                double maxDistance = tessABDir.DotProduct(tessVertexB.Subtract(tessVertexA));

                //check first of all the available distance in order to construct line dashes
                //this is very typical on redondant vertices between two curves.
                if (previousDistance != 0)
                {
                    // The leftover segment covers the whole chord. A dash joins its end to the
                    // last vertex added, and the leftover shrinks by the chord length.
                    if (previousDistance >= maxDistance)
                    {
                        if (currentLineSegment.Type != LinePatternSegmentType.Space)
                        {
                            meshWrapper.Vertices.Add(new Vertex(tessVertexB));
                            if (meshWrapper.Vertices.Count > 1)
                            {
                                meshWrapper.Faces.Add(new Face(meshWrapper.Vertices.Count - 2, meshWrapper.Vertices.Count - 1));
                            }
                        }
                        previousDistance -= maxDistance;
                        continue;
                    }
                    else
                    {
                        // The leftover ends inside this chord, so the start point moves past it
                        // and the pattern moves on to the next segment.
                        tessVertexA += previousDistance*tessABDir;
                        maxDistance = tessABDir.DotProduct(tessVertexB.Subtract(tessVertexA));
                        
                        if (currentLineSegment.Type != LinePatternSegmentType.Space)
                        {
                            meshWrapper.Vertices.Add(new Vertex(tessVertexA));
                            if (meshWrapper.Vertices.Count > 1)
                            {
                                meshWrapper.Faces.Add(new Face(meshWrapper.Vertices.Count - 2, meshWrapper.Vertices.Count - 1));
                            }
                        }
                        previousDistance = 0;

                        linePatternSegmentsQueue.Enqueue(currentLineSegment);
                        currentLineSegment = linePatternSegmentsQueue.Dequeue();
                    }
                }
                //until all the vertex connections are constructed.
                XYZ currentStartPoint = tessVertexA;
                
                // Loops until the end point reaches B; for example, a chord of 1.0 with dash 0.3
                // and space 0.2 emits dashes over 0–0.3 and 0.5–0.8, then a dash cut off at 1.0
                // with a leftover of 0.1.
                while (maxDistance > 0)
                {
                    XYZ currentEndPoint = currentStartPoint + currentLineSegment.Length*tessABDir;

                    //last line segment! does not need peeking.
                    if (currentLineSegment.Length > maxDistance)
                    {
                        // The segment goes past B, so it is cut off at B and the rest carries into
                        // the next chord.
                        previousDistance = currentLineSegment.Length - maxDistance;
                        currentEndPoint = tessVertexB;
                    }

                    if (currentLineSegment.Type != LinePatternSegmentType.Space)
                    {
                        //faces are two vertices
                        meshWrapper.Vertices.Add(new Vertex(currentStartPoint));
                        meshWrapper.Vertices.Add(new Vertex(currentEndPoint));
                        meshWrapper.Faces.Add(new Face(meshWrapper.Vertices.Count - 2,
                                                                   meshWrapper.Vertices.Count - 1));
                    }

                    // A segment that ended exactly here is finished; a cut-off one stays current
                    // for the next chord.
                    if (previousDistance == 0)
                    {
                        linePatternSegmentsQueue.Enqueue(currentLineSegment);
                        currentLineSegment = linePatternSegmentsQueue.Dequeue();
                    }

                    currentStartPoint = currentEndPoint;
                    maxDistance = currentEndPoint.DistanceTo(tessVertexB);
                }
            }
        }

        /// <summary>
        /// Fastest way to construct vertex information from a segmented line
        /// </summary>
        /// <param name="line"></param>
        /// <param name="meshWrapper"></param>
        /// <param name="linePatternSegments"></param>
        private void AddVerticesFromSegmentedLine(Line line, MeshWrapper meshWrapper,
            List<LinePatternSegment> linePatternSegments)
        {
            XYZ lineVertexA = line.GetEndPoint(0);
            XYZ lineVertexB = line.GetEndPoint(1);

            XYZ currentDir = lineVertexB.Subtract(lineVertexA).Normalize();
            double maxDistance = currentDir.DotProduct(lineVertexB.Subtract(lineVertexA));

            XYZ currentStartPoint = lineVertexA;
            XYZ currentEndPoint;

            while (maxDistance > 0)
            {
                foreach (var linePatternSegment in linePatternSegments)
                {
                    currentEndPoint = currentStartPoint + linePatternSegment.Length*currentDir;

                    // A segment longer than the remaining distance is cut off at the line end,
                    // which makes maxDistance 0 and stops both loops.
                    if (linePatternSegment.Length > maxDistance)
                    {
                        currentEndPoint = lineVertexB;
                    }
                    if (linePatternSegment.Type != LinePatternSegmentType.Space)
                    {
                        //faces are two vertices
                        meshWrapper.Vertices.Add(new Vertex(currentStartPoint));
                        meshWrapper.Vertices.Add(new Vertex(currentEndPoint));
                        meshWrapper.Faces.Add(new Face(meshWrapper.Vertices.Count - 2,
                                                                   meshWrapper.Vertices.Count - 1));
                    }
                    currentStartPoint = currentEndPoint;
                    maxDistance = currentEndPoint.DistanceTo(lineVertexB);

                    if (maxDistance == 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Joins consecutive tessellation points with line faces; a single point gives no face.
        /// </summary>
        private void AddVerticesFromSolidCurve(Curve curve, MeshWrapper meshWrapper)
        {
            List<XYZ> tessellation = TessellateCurve(curve);

            for (int tessVertexIndex = 0; tessVertexIndex < tessellation.Count; tessVertexIndex++)
            {
                meshWrapper.Vertices.Add(new Vertex(tessellation[tessVertexIndex]));
                if (tessVertexIndex > 0)
                {
                    meshWrapper.Faces.Add(new Face(meshWrapper.Vertices.Count - 2, meshWrapper.Vertices.Count - 1));
                }
            }
        }

        /// <summary>
        /// Gets the expected vertex collection that represents a <see cref="Curve"/>
        /// </summary>
        /// <param name="curve"></param>
        /// <returns></returns>
        private List<XYZ> TessellateCurve(Curve curve)
        {
            List<XYZ> tessellation = new List<XYZ>();

            // Unbound lines and other curve types give an empty list, so nothing is emitted for
            // them.
            if (curve is Line && curve.IsBound)
            {
                tessellation.Add(curve.GetEndPoint(0));
                tessellation.Add(curve.GetEndPoint(1));
            }
            else if (curve is Arc || curve is Ellipse || curve is NurbSpline)
            {
                tessellation.AddRange(curve.Tessellate().ToList());
            }

            return tessellation;
        }
    }
}
