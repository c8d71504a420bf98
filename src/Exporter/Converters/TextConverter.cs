/*
 * Turns a Revit text note into a line mesh that traces its text in a single-stroke font.
 * GetGeometryFromTextNode lays the text out with GDI+ in a rectangle sized from the note and
 * flattens the outline into straight segments. It scales the result back by internalScale with Y
 * flipped, then makes one vertex per path point and one line face per segment. Duplicate vertices
 * are merged, and faces flagged by HasNoSize, IsTheFlipOf or Equals are removed. Each remaining
 * point is then placed in the note's plane. The constructor loads the stick font once for each
 * instance and keeps its collection alive.
 */
namespace TordaTro.Exporter.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Autodesk.Revit.DB;
    using DataStructures;
    using FontStyle = System.Drawing.FontStyle;
    using Path = System.IO.Path;
    using Wrappers;
    using Face = TordaTro.Exporter.DataStructures.Face;
    using Vertex = TordaTro.Exporter.DataStructures.Vertex;

    internal class TextConverter
    {
        private readonly double compThreshold = 0.0008;
        private const float additionalFontScale = 0.8f;

        /// <summary>
        /// All text glyphs in this project will be sized as if they have their Graphic scale set to 40.
        /// </summary>
        private const float internalScale = 40f;
        private FontFamily centerLineTextFontFamily;
        private PrivateFontCollection centerLineTextFonts;

        public TextConverter()
        {
            SetCenterLineTextFont();
        }

        /// <summary>
        /// Returns vertices in model coordinates with null normals and UVs. A transform, if given,
        /// is applied to the position with OfPoint and to the directions with OfVector, so only the
        /// position picks up translation.
        /// </summary>
        internal MeshWrapper GetGeometryFromTextNode(TextNode textNode, Transform transform = null)
        {
            // Used as the em size for layout. GetBoundingRectangle compares it with the note
            // height times internalScale and enlarges the rectangle only when it is larger.
            float scaledFontHeight = 32 * (float)textNode.FontHeight;
            // The note's text, with the last character removed and every other "\r" widened to
            // "\r\n".
            string plainText = GetSanitisedPlainText(textNode);
            // The rectangle is in path units, internalScale times the note's size, so the
            // 1/internalScale transform in GetGraphicsPath brings the glyphs back to note units.
            var origin = GetBoundingRectangle(textNode, internalScale, scaledFontHeight);
            using var format = GetStringFormat(textNode);
            using GraphicsPath graphicsPath = GetGraphicsPath(plainText, centerLineTextFontFamily, (int)FontStyle.Regular, scaledFontHeight, origin, format);
            var mesh = GetMeshWrapperFromGraphicsPath(graphicsPath);

            // Merging comes first so that segments repeated over the same points share index pairs
            // before CleanFaces compares them.
            RemoveDuplicatesVerts(mesh);

            CleanFaces(mesh);

            var position = transform is null ? textNode.Position : transform.OfPoint(textNode.Position);
            var baseDirection = transform is null ? textNode.BaseDirection : transform.OfVector(textNode.BaseDirection);
            var upDirection = transform is null ? textNode.UpDirection : transform.OfVector(textNode.UpDirection);
            // Path X runs along the base direction and path Y along the up direction, then the
            // note position is added, so the text lies in the note's plane at any rotation.
            for (int v = 0; v < mesh.Vertices.Count; v++)
            {
                var vert = mesh.Vertices[v];
                var pos = vert.Position.X * baseDirection + vert.Position.Y * upDirection + (vert.Position.Z * new XYZ(0, 0, 0)) + position;
                mesh.Vertices[v] = new Vertex(pos, null, null);
            }

            return mesh;
        }

        /// <summary>
        /// Vertex p is path point p. A line point is joined to the point before it, and a Line plus
        /// CloseSubpath point is also joined back to the start of its subpath. After Flatten only
        /// start and line points are expected.
        /// </summary>
        private MeshWrapper GetMeshWrapperFromGraphicsPath(GraphicsPath graphicsPath)
        {
            var mesh = new MeshWrapper(-1, RepoFileExporter.dataStructures.Geometry.Primitive.Lines);
            int startVertIndex = 0;
            for (int p = 0; p < graphicsPath.PathData.Points.Length; p++)
            {
                var type = graphicsPath.PathData.Types[p];

                mesh.Vertices.Add(new Vertex(new XYZ(graphicsPath.PathData.Points[p].X, graphicsPath.PathData.Points[p].Y, 0), null, null));

                // PathPointType.Start is 0, so a plain equality test picks out start points even
                // though the other types combine bit flags.
                if ((PathPointType)type == PathPointType.Start)
                {
                    startVertIndex = p;
                }
                switch ((PathPointType)type)
                {
                    case PathPointType.Line:
                    case PathPointType.Line | PathPointType.CloseSubpath:
                    case PathPointType.Line | PathPointType.PathMarker | PathPointType.CloseSubpath:

                        mesh.Faces.Add(new Face(p-1, p));
                        break;
                }

                // close last point to first point
                if ((PathPointType)type == (PathPointType.Line | PathPointType.CloseSubpath))
                {
                    mesh.Faces.Add(new Face(p, startVertIndex));
                }
            }

            return mesh;
        }

        private GraphicsPath GetGraphicsPath(string plainText, FontFamily fontFamily, int style, float height, RectangleF origin, StringFormat format)
        {
            var graphicsPath = new GraphicsPath();
            graphicsPath.AddString(plainText, fontFamily, style, height, origin, format);
            // Flatten replaces the glyphs' curves with short straight segments.
            graphicsPath.Flatten();

            using Matrix mtx = new Matrix();
            // Divides by internalScale to undo the enlarged layout and negates Y, because GDI+ Y
            // grows downwards while the note's up direction points the other way.
            mtx.Scale(1f / internalScale, -1/ internalScale);
            graphicsPath.Transform(mtx);
            
            return graphicsPath;
        }

        private string GetSanitisedPlainText(TextNode textNode)
        {
            var plainText = textNode.GetFormattedText().GetPlainText();
            // Drops the final character, which is taken to be a trailing line break, before the
            // widening, so it adds no empty line to the layout. Empty text would make Remove throw.
            return plainText.Remove(plainText.Length - 1).Replace("\r", "\r\n");
        }

        private StringFormat GetStringFormat(TextNode textNode)
        {
            // NoClip keeps glyph parts that spill outside the layout rectangle. An alignment not
            // listed keeps the default of Near.
            var format = new StringFormat(StringFormatFlags.NoClip);

            switch (textNode.HorizontalAlignment)
            {
                case HorizontalTextAlignment.Right:
                    format.Alignment = StringAlignment.Far;
                    break;
                case HorizontalTextAlignment.Center:
                    format.Alignment = StringAlignment.Center;
                    break;
                case HorizontalTextAlignment.Left:
                    format.Alignment = StringAlignment.Near;
                    break;
            }
            switch (textNode.VerticalAlignment)
            {
                case VerticalTextAlignment.Top:
                    format.LineAlignment = StringAlignment.Near;
                    break;
                case VerticalTextAlignment.Middle:
                    format.LineAlignment = StringAlignment.Center;
                    break;
                case VerticalTextAlignment.Bottom:
                    format.LineAlignment = StringAlignment.Far;
                    break;
            }

            return format;
        }

        /// <summary>
        /// Centres a rectangle of the note's width and height on the origin, times scale. It is
        /// moved towards negative X by 0.17 of the width when not horizontally centred, and towards
        /// negative Y by 0.02 of the height when not vertically middle.
        /// </summary>
        private RectangleF GetBoundingRectangle(TextNode textNode, float scale, float scaledFontHeight)
        {
            float textNodeHeight = (float)textNode.Height;
            float width = (float)textNode.Width;
            float height = textNodeHeight * 0.5f;
            float w = width * 0.5f;
            float hAlignmentOffset = 0;
            float vAlignmentOffset = 0;
            float fontHeightScaleOffset = textNodeHeight * scale;

            // The following line fixes a bug relating to the 1CamBam_Stick_3 font. In this
            // font the default/internal font size results in a rasterised glyph path that is
            // 0.557x the expected size. Here we artificially increase the font size.
            float additionalFontScale = 1.5f;

            // For example, FontHeight 0.2 gives 6.4 against Height 0.1 times 40 = 4, a ratio of
            // 1.6, so scale grows from 40 to 40 * 1.6 * 1.5 = 96.
            if (scaledFontHeight > fontHeightScaleOffset)
            {
                float ratio = scaledFontHeight / fontHeightScaleOffset;
                scale *= ratio * additionalFontScale;
            }

            if (textNode.HorizontalAlignment != HorizontalTextAlignment.Center)
            {
                hAlignmentOffset = width * 0.17f;
            }

            if (textNode.VerticalAlignment != VerticalTextAlignment.Middle)
            {
                // The 0.02 multiplication factor in this expression is here to "fix" vertically aligned text, so that it is placed in
                // its correct position.
                vAlignmentOffset = textNodeHeight * 0.02f;
            }

            // For Width 0.5, Height 0.2, left and top alignment and scale 40, x starts at -(0.25 +
            // 0.085) * 40 = -13.4 with width 20, and y starts at -(0.1 + 0.004) * 40 = -4.16 with
            // height 8. After the 1/40 scale the text spans -0.335 to 0.165 across.
            return new RectangleF(-(w + hAlignmentOffset) * scale, -(height + vAlignmentOffset) * scale, width * scale, textNodeHeight * scale);
        }

        private void SetCenterLineTextFont()
        {
            // The family is valid only while its collection lives, so the collection is kept.
            PrivateFontCollection fonts = centerLineTextFonts = new PrivateFontCollection();
            // The font file is read from resources\fonts beside the executing assembly;
            // AddFontFile throws if it is absent, and so does the constructor.
            string ttfPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                             "\\resources\\fonts\\1CamBam_Stick_3.ttf";
            fonts.AddFontFile(ttfPath);
            centerLineTextFontFamily = new FontFamily("1CamBam_Stick_3", fonts);
        }

        /// <summary>
        /// Joins the bit patterns of the coordinates with separators, so only points with
        /// bit-identical coordinates are merged; Similar's tolerance is not used here.
        /// </summary>
        private string GetHashFromVertex(Vertex vertex)
        {
            return BitConverter.DoubleToInt64Bits(vertex.Position.X) + "," +
                   BitConverter.DoubleToInt64Bits(vertex.Position.Y) + "," +
                   BitConverter.DoubleToInt64Bits(vertex.Position.Z);
        }

        /// <summary>
        /// Keeps the first vertex at each bit-identical position, in the order first seen, then
        /// remaps face indices. Points A, B, A become [A, B] with 0 to 0, 1 to 1 and 2 to 0, so
        /// face (1, 2) becomes (1, 0).
        /// </summary>
        private void RemoveDuplicatesVerts(MeshWrapper mesh)
        {
            Dictionary<string, int> hashToMergedVertIndexMap = new Dictionary<string, int>();
            Dictionary<int, int> originalToMergedVertIndexMap = new Dictionary<int, int>();
            List<Vertex> mergedVertices = new List<Vertex>();
            for (int v = 0; v < mesh.Vertices.Count; v++)
            {
                var vert = mesh.Vertices[v];
                var vertHash = GetHashFromVertex(vert);
                if (!hashToMergedVertIndexMap.TryGetValue(vertHash, out int mergedIndex))
                {
                    mergedVertices.Add(vert);
                    mergedIndex = mergedVertices.Count - 1;
                    hashToMergedVertIndexMap.Add(vertHash, mergedIndex);
                }
                originalToMergedVertIndexMap.Add(v, mergedIndex);
            }

            mesh.Vertices.Clear();
            mesh.Vertices.AddRange(mergedVertices);

            foreach (var face in mesh.Faces)
            {
                // Every original index was added to the map above, so any face index within the
                // old vertex range is remapped.
                if (originalToMergedVertIndexMap.TryGetValue(face.Index0, out int f0Index))
                {
                    face.Index0 = f0Index;
                }
                if (originalToMergedVertIndexMap.TryGetValue(face.Index1, out int f1Index))
                {
                    face.Index1 = f1Index;
                }
            }
        }

        internal bool Similar(Vertex firstPnt, Vertex otherPnt)
        {
            double distInX = Math.Abs(firstPnt.Position.X - otherPnt.Position.X);
            double distInY = Math.Abs(firstPnt.Position.Y - otherPnt.Position.Y);
            double distInZ = Math.Abs(firstPnt.Position.Z - otherPnt.Position.Z);
            return distInY < this.compThreshold && distInX < this.compThreshold && distInZ < this.compThreshold;
        }

        /// <summary>
        /// Compares each unmarked face with every later unmarked face and marks the later one when
        /// HasNoSize, IsTheFlipOf or Equals returns true. Only unmarked faces are kept, and the
        /// number of comparisons grows with the square of the face count.
        /// </summary>
        private void CleanFaces(MeshWrapper mesh)
        {
            Dictionary<Face, bool> facesTicked = new Dictionary<Face, bool>();
            foreach (var face in mesh.Faces)
            {
                facesTicked.Add(face, false);
            }

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var firstFace = mesh.Faces[i];
                if (facesTicked[firstFace])
                {
                    continue;
                }

                for (int f = i + 1; f < mesh.Faces.Count; f++)
                {
                    var otherFace = mesh.Faces[f];
                    if (facesTicked[otherFace])
                    {
                        continue;
                    }

                    if (otherFace.HasNoSize() || otherFace.IsTheFlipOf(firstFace) || otherFace.Equals(firstFace))
                    {
                        facesTicked[otherFace] = true;
                    }
                }
            }

            var keptFaces = new List<Face>();
            keptFaces.AddRange(facesTicked.Where((pair) => { return !pair.Value; }).Select((pair) => { return pair.Key; }));
            mesh.Faces.Clear();
            mesh.Faces.AddRange(keptFaces);
        }
    }
}
