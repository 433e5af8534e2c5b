/*
 * Holds a map annotation made of placed points, each with an icon and a label, plus line figures
 * and an optional alert text. It converts the annotation to and from a binary form, builds GPU
 * geometry from it and draws that geometry. Packed data enters through the byte-array constructor,
 * which calls Unpack to fill the parallel per-point and per-figure lists. GenerateGeometry must
 * then run before Render, because Render draws only the geometry objects already built. The other
 * constructor receives ready-made geometry along with the lists. Pack writes the layout Unpack
 * reads, followed by an MD5 hash of the preceding bytes, and Dispose releases the geometry
 * objects.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using GURU2.Rendering;
using SlimDX.Direct3D11;

namespace GURU2.Operations
{
    public class Annotation
    {
        #region static
        public static List<Annotation> All = new List<Annotation>();

        public static List<long> RetractedIDs = new List<long>();
        #endregion
        #region properties
        public long ID;
        public string Name;

        /// <summary>
        /// Per-point lists: entry i of each list describes the same point, so every list must be as
        /// long as LonLats, which Pack uses for its count and indexes the others with.
        /// </summary>
        private List<double[]> LonLats;
        private List<Rendering.PolygonDefinitionType> IconTypes;
        private List<float> IconSizes;
        /// <summary>
        /// Each colour is four floats in the order used by GetColor and Render: alpha, red, green,
        /// blue.
        /// </summary>
        private List<float[]> IconColors;
        private List<string> LabelContents;
        private List<float> LabelSizes;
        private List<float[]> LabelColors;
        private List<Rendering.LabelAnchorPoint> LabelAnchors;

        /// <summary>
        /// Per-figure lists, indexed in parallel by figure number; each FigureData entry is a list
        /// of two-int coordinate pairs.
        /// </summary>
        private List<bool> isClosedFigure;
        private List<List<int[]>> FigureData;
        private List<float[]> FigureColorsFG;
        private List<float[]> FigureColorsBG;
        private List<float> FigureThicknesses;

        public string AlertText;

        /// <summary>
        /// Built from the lists, either by GenerateGeometry or passed to the user constructor;
        /// FigureGeometries keeps one entry per figure so its index lines up with FigureThicknesses
        /// and the figure colour lists in Render.
        /// </summary>
        PlaceLabelGeometry LabelGeometry;
        PolygonGeometry IconGeometry;
        List<GISGeometry>FigureGeometries;
        StaticLabelGeometry AlertGeometry;

        /// <summary>
        /// Set by Pack to the hash of the packed bytes before it, and by Unpack to the 16 trailing
        /// bytes read.
        /// </summary>
        public byte[] MD5Hash;
        #endregion

        #region constructors / packing
        // Constructor for packed annotations
        public Annotation(byte[] PackedData)
        {
            // Only the lists are filled here; geometry is built later by GenerateGeometry.
            Unpack(PackedData);
        }

        // Constructor for user-generated annotations
        public Annotation(
            string Name,
            List<double[]> LonLats,
            List<PolygonDefinitionType> IconTypes,
            List<float> IconSizes,
            List<float[]> IconColors,
            PolygonGeometry IconGeometry,
            List<string> LabelContents,
            List<float> LabelSizes,
            List<float[]> LabelColors,
            List<LabelAnchorPoint> LabelAnchors,
            PlaceLabelGeometry LabelGeometry,
            List<bool> isClosedFigure,
            List<List<int[]>> FigureData,
            List<Rendering.GISGeometry> FigureGeometries,
            List<float[]> FigureColorsFG,
            List<float[]> FigureColorsBG,
            List<float> FigureThicknesses,
            string AlertText,
            StaticLabelGeometry AlertGeometry
            )
        {
            this.Name = Name;
            // A null name becomes "unnamed" so Pack can read Name.Length.
            if (this.Name == null) { this.Name = "unnamed"; }
            this.LonLats = LonLats;
            this.IconTypes = IconTypes;
            this.IconSizes = IconSizes;
            this.IconColors = IconColors;
            this.IconGeometry = IconGeometry;
            this.LabelContents = LabelContents;
            this.LabelSizes = LabelSizes;
            this.LabelColors = LabelColors;
            this.LabelAnchors = LabelAnchors;
            this.LabelGeometry = LabelGeometry;
            this.isClosedFigure = isClosedFigure;
            this.FigureData = FigureData;
            this.FigureGeometries = FigureGeometries;
            this.FigureColorsFG = FigureColorsFG;
            this.FigureColorsBG = FigureColorsBG;
            this.FigureThicknesses = FigureThicknesses;
            this.AlertText = AlertText;
            this.AlertGeometry = AlertGeometry;
        }

        public byte[] Pack()
        {
            // The capacity is only an initial size; the stream grows if the annotation needs more.
            MemoryStream ms = new MemoryStream(1000000); BinaryWriter bw = new BinaryWriter(ms);

            // File Type Header
            bw.Write((byte)0xfa); bw.Write((byte)0x52); bw.Write((byte)0x4d); bw.Write((byte)0x00);

            // "anno"
            bw.Write("anno".ToCharArray());

            // Version (32 bit signed integer)
            bw.Write(2);

            // Write Name
            bw.Write(Name.Length);
            // A zero-length name writes only its count, and Unpack then keeps "unnamed".
            if (Name.Length > 0) { bw.Write(Name.ToCharArray()); }

            // How many "annobits" we're packing
            bw.Write(LonLats.Count);

            // FOREACH {annobit}
            for (int i = 0; i < LonLats.Count; i++)
            {
                // LonLat
                bw.Write((double)LonLats[i][0]);
                bw.Write((double)LonLats[i][1]);

                // Icon
                bw.Write((byte)(int)IconTypes[i]);
                bw.Write((float)IconSizes[i]);
                bw.Write((float)IconColors[i][0]);
                bw.Write((float)IconColors[i][1]);
                bw.Write((float)IconColors[i][2]);
                bw.Write((float)IconColors[i][3]);

                // Label
                bw.Write((int)LabelContents[i].Length);
                if (LabelContents[i].Length > 0) { bw.Write(LabelContents[i].ToCharArray()); }
                bw.Write((float)LabelSizes[i]);
                bw.Write((float)LabelColors[i][0]);
                bw.Write((float)LabelColors[i][1]);
                bw.Write((float)LabelColors[i][2]);
                bw.Write((float)LabelColors[i][3]);
                // The anchor enum is also stored as a single byte.
                bw.Write((byte)(int)LabelAnchors[i]);
            }

            // How many "figure drawings" we're packing
            bw.Write(FigureData.Count);

            // FOREACH {Figure}
            for (int f = 0; f < FigureData.Count; f++)
            {
                // Figure properties
                bw.Write(isClosedFigure[f]);
                bw.Write(FigureThicknesses[f]);
                bw.Write(FigureColorsFG[f][0]);
                bw.Write(FigureColorsFG[f][1]);
                bw.Write(FigureColorsFG[f][2]);
                bw.Write(FigureColorsFG[f][3]);
                bw.Write(FigureColorsBG[f][0]);
                bw.Write(FigureColorsBG[f][1]);
                bw.Write(FigureColorsBG[f][2]);
                bw.Write(FigureColorsBG[f][3]);

                // Coordinates
                bw.Write(FigureData[f].Count);
                for (int i = 0; i < FigureData[f].Count; i++)
                {
                    bw.Write((int)FigureData[f][i][0]);
                    bw.Write((int)FigureData[f][i][1]);
                }
            }

            // Write alerttext
            if (AlertText != null)
            {
                bw.Write(AlertText.Length);
                bw.Write(AlertText.ToCharArray());
            }
            else
            {
                bw.Write((int)0);
            }

            // Hash
            byte[] tmp = ms.ToArray();
            MD5 md5Hasher = MD5.Create();
            MD5Hash = md5Hasher.ComputeHash(tmp);
            bw.Write(MD5Hash);

            return ms.ToArray();
        }
        private void Unpack(byte[] PackedData)
        {
            // All lists are created fresh so the Add calls below start from empty lists.
            LonLats = new List<double[]>();
            IconTypes = new List<Rendering.PolygonDefinitionType>();
            IconSizes = new List<float>();
            IconColors = new List<float[]>();
            LabelContents = new List<string>();
            LabelSizes = new List<float>();
            LabelColors = new List<float[]>();
            LabelAnchors = new List<LabelAnchorPoint>();

            isClosedFigure = new List<bool>();
            FigureThicknesses = new List<float>();
            FigureColorsFG = new List<float[]>();
            FigureColorsBG = new List<float[]>();
            FigureData = new List<List<int[]>>();

            // Left empty here; GenerateGeometry appends one entry per figure.
            FigureGeometries = new List<Rendering.GISGeometry>();

            BinaryReader br = new BinaryReader(new MemoryStream(PackedData));
            // The body is read only when the four header bytes match; otherwise the lists stay
            // empty.
            if (br.ReadBytes(4).SequenceEqual(new byte[] { 0xfa, 0x52, 0x4d, 0x00 }))
            {
                if (new String(br.ReadChars(4)) != "anno") { throw new Exception("unsupported content type"); }
                if (br.ReadInt32() != 2) { throw new Exception("unsupported version"); }

                Name = "unnamed";
                int namelen = br.ReadInt32();
                // ReadText checks the length against the bytes left before allocating.
                if (namelen > 0) { Name = ReadText(br, namelen); }

                int annobitCount = br.ReadInt32();
                for (int i = 0; i < annobitCount; i++)
                {
                    // LonLat
                    LonLats.Add(new double[] { br.ReadDouble(), br.ReadDouble() });

                    // Icon
                    IconTypes.Add((Rendering.PolygonDefinitionType)br.ReadByte());
                    float iconsize = br.ReadSingle();
                    if (float.IsNegativeInfinity(iconsize)) { iconsize = 10; } // replace negative infinity
                    IconSizes.Add(iconsize);
                    IconColors.Add(new float[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() });

                    // Label
                    String labelContent = "";
                    int labelContentLength = br.ReadInt32();
                    if (labelContentLength > 0) { labelContent = ReadText(br, labelContentLength); }
                    LabelContents.Add(labelContent);
                    LabelSizes.Add(br.ReadSingle());
                    LabelColors.Add(new float[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() });
                    LabelAnchors.Add((Rendering.LabelAnchorPoint)br.ReadByte());
                }

                int FigureCount = br.ReadInt32();
                for (int F = 0; F < FigureCount; F++)
                {
                    // Properties
                    isClosedFigure.Add(br.ReadBoolean());
                    FigureThicknesses.Add(br.ReadSingle());
                    FigureColorsFG.Add(new float[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() });
                    FigureColorsBG.Add(new float[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() });
                    // The figure's list is added before its coordinates so FigureData[F] exists
                    // for the loop below.
                    FigureData.Add(new List<int[]>());

                    // Coordinates
                    int CoordinatePairCount = br.ReadInt32();
                    for (int C = 0; C < CoordinatePairCount; C++)
                    {
                        FigureData[F].Add(new int[] { br.ReadInt32(), br.ReadInt32() });
                    }
                }
                // Defaults to empty, so GenerateGeometry and Render see no alert when the length
                // is 0.
                AlertText = "";
                int alerttextlen = br.ReadInt32();
                if (alerttextlen > 0) { AlertText = ReadText(br, alerttextlen); }
            }
            // The next 16 bytes, the size of an MD5 hash, are stored in MD5Hash as read.
            MD5Hash = br.ReadBytes(16);
            br.Close();
        }

        /// <summary>
        /// Builds line geometry for each figure, one polygon geometry for all icons, one label
        /// geometry and the alert geometry, then stores the last three in the fields. It appends to
        /// FigureGeometries, which must already exist.
        /// </summary>
        public void GenerateGeometry()
        {
            // First, generate the figures
            for (int F = 0; F < FigureData.Count; F++)
            {
                // An empty figure still gets a null entry so later figures keep their index.
                if (FigureData[F].Count == 0) { FigureGeometries.Add(null); continue; }

                // Each segment takes two indices; a closed figure adds a segment from the last
                // point back to the first. Example: 4 points closed gives (4-1)*2+2 = 8 indices:
                // 0-1, 1-2, 2-3, then 0-3.
                int closureCoordinates = 0;
                if (isClosedFigure[F]) { closureCoordinates = 2; }
                int[] indices = new int[(FigureData[F].Count - 1) * 2 + closureCoordinates];
                for (int i = 0; i < FigureData[F].Count - 1; i++)
                {
                    indices[i * 2] = i;
                    indices[i * 2 + 1] = i + 1;
                }
                if (closureCoordinates > 0)
                {
                    indices[(indices.Length) - 2] = 0;
                    indices[(indices.Length) - 1] = FigureData[F].Count - 1;
                }

                // A single-point open figure has zero indices, so its entry stays null; a
                // single-point closed figure gets the pair 0,0.
                GISGeometry g = null;
                if (indices.Length > 0)
                {
                    // The second coordinate of each pair is passed first, then the first, with 0
                    // for the third component.
                    g = new GISGeometry(
                        Rendering.GISTopology.Lines, Rendering.IndexBitWidth.int32,
                        FigureData[F].Select(x => x[1]).ToArray(),
                        FigureData[F].Select(x => x[0]).ToArray(),
                        FigureData[F].Select(x => 0).ToArray(),
                         indices
                        );
                }

                FigureGeometries.Add(g);
            }

            // Then, generate icons
            List<PolygonDefinition> IconDefinitions = new List<PolygonDefinition>();
            for (int i = 0; i < IconTypes.Count; i++)
            {
                // Types not handled below add no definition, so IconDefinitions can hold fewer
                // entries than IconTypes.
                switch (IconTypes[i])
                {
                    case Rendering.PolygonDefinitionType.Triacontagon:
                        // Coordinates are passed as index 1 then index 0, and sizes are passed
                        // negated.
                        IconDefinitions.Add(PolygonDefinition.GenerateTriacontagon(LonLats[i][1], LonLats[i][0], IconSizes[i] * -1, IconSizes[i] * -1, this.GetColor(IconColors[i]), 0, 0));
                        break;
                    case Rendering.PolygonDefinitionType.Triangle:
                        IconDefinitions.Add(PolygonDefinition.GenerateTriangle(LonLats[i][1], LonLats[i][0], IconSizes[i] * -1, this.GetColor(IconColors[i]), 0, 0, 0));
                        break;
                    case Rendering.PolygonDefinitionType.Square:
                        IconDefinitions.Add(PolygonDefinition.GenerateSquare(LonLats[i][1], LonLats[i][0], IconSizes[i] * -1, IconSizes[i] * -1, this.GetColor(IconColors[i]), 0, 0));
                        break;
                    case Rendering.PolygonDefinitionType.Star:
                        IconDefinitions.Add(PolygonDefinition.GenerateStar(LonLats[i][1], LonLats[i][0], IconSizes[i] * -1, this.GetColor(IconColors[i]), 0, 0));
                        break;
                    case Rendering.PolygonDefinitionType.Rhombus:
                        // The rhombus uses 0.6 of the size for its first dimension: a size of 10
                        // gives -6 and -10.
                        IconDefinitions.Add(PolygonDefinition.GenerateRhombus(LonLats[i][1], LonLats[i][0], IconSizes[i] * -0.6, IconSizes[i] * -1, this.GetColor(IconColors[i]), 0, 0, 0));
                        break;
                    default:
                        break;
                }
            }
            // With no icon definitions, the field ends up null and Render skips icons.
            PolygonGeometry IconGeometry = null;
            if (IconDefinitions.Count > 0)
            {
                IconGeometry = new PolygonGeometry(IconDefinitions);
            }

            // Then, generate labels
            Rendering.PlaceLabelGeometry LabelGeometry = null;
            // Labels are generated only when at least one label has text.
            if (this.LabelContents.Select(x => x.Length).Sum() > 0)
            {
                // Both label offsets are half the icon size; an icon of size 10 gives an offset of
                // 5.
                List<float> anchor = IconSizes.Select(x => x / 2f).ToList();
                LabelGeometry = Renderer.OpenSans.labelFactory.GeneratePlaceLabelVBO(LonLats, LabelSizes, LabelContents, anchor, anchor);
            }

            // Finally, generate alert
            Rendering.StaticLabelGeometry AlertGeometry = null;
            // Null and empty alert texts both leave the alert geometry null.
            if (AlertText != null)
            {
                if (AlertText.Length > 0)
                {
                    AlertGeometry = Renderer.OpenSans.labelFactory.GenerateStaticLabelVBO(new float[] { 0f, 0.66f}, new float[] { 0, -2 }, AlertText, 60, Rendering.LabelAnchorPoint.MiddleCenter);
                }
            }

            // The locals are assigned to the fields only after all three are built.
            this.IconGeometry = IconGeometry;
            this.LabelGeometry = LabelGeometry;
            this.AlertGeometry = AlertGeometry;
        }
        #endregion

        #region helper functions
        /// <summary>
        /// Reads length characters, but first rejects a length greater than the bytes left in the
        /// stream.
        /// </summary>
        private static string ReadText(BinaryReader br, int length)
        {
            // Every packed character takes at least one byte
            if (length > br.BaseStream.Length - br.BaseStream.Position) { throw new EndOfStreamException(); }
            return new string(br.ReadChars(length));
        }
        /// <summary>
        /// Converts an A, R, G, B float array in the 0 to 1 range to a Color.
        /// </summary>
        private System.Drawing.Color GetColor(float[] color)
        {
            return System.Drawing.Color.FromArgb(ConvertComponent(color[0]), ConvertComponent(color[1]), ConvertComponent(color[2]), ConvertComponent(color[3]));
        }
        private int ConvertComponent(float component)
        {
            // The value is scaled and truncated, then clamped: 0.5 becomes 127, 1.2 becomes 306
            // and then 255, and -0.1 becomes 0.
            int val = (int)(component * 255);
            if (val < 0) { return 0; }
            if (val > 255) { return 255; }
            return val;
        }
        #endregion

        #region rendering
        /// <summary>
        /// Draws figures when RenderGeometry is set, icons and labels when RenderLabels is set, and
        /// the alert when RenderAlert is set. Each part is drawn only if GenerateGeometry or the
        /// constructor supplied its geometry.
        /// </summary>
        public void Render(Rendering.RenderSurface RenderSurface, bool RenderGeometry, bool RenderLabels, bool RenderAlert)
        {
            int FigureGeometryCount = this.FigureGeometries.Count;

            // Shape and text shader settings are set once for every part drawn below.
            Renderer.SHP_SelectedIndex.Set(-1);
            Renderer.SHP_DisableMembership.Set(1f);
            Renderer.SHP_FilterVisibility.Set(0f);
            Renderer.TXT_FilterVisibility.Set(0f);

            Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.SHP_InputLayout;
            // Figures are drawn as line lists, matching the index pairs built in GenerateGeometry.
            Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.LineList;

            for (int F = 0; F < FigureGeometryCount; F++)
            {
                GISGeometry Geometry = this.FigureGeometries[F];

                if (Geometry != null & RenderGeometry)
                {
                    GISGeometry g;
                    g = Geometry;

                    // Thickness in meters over meters per pixel gives pixels: 100 m at 50 m per
                    // pixel is 2.
                    float HalfLineWidth = (float)(this.FigureThicknesses[F] / RenderSurface.viewport.GeoVP.MetersPerPixel);

                    //Provide geometry
                    Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(g.VertexBuffer, g.VertexSize, 0));
                    Renderer.device.ImmediateContext.InputAssembler.SetIndexBuffer(g.IndexBuffer, g.IndexBufferFormat, 0);

                    // Draw the lines in the foreground color
                    Renderer.SHP_A.Set(FigureColorsFG[F][0]);
                    Renderer.SHP_R.Set(FigureColorsFG[F][1]);
                    Renderer.SHP_G.Set(FigureColorsFG[F][2]);
                    Renderer.SHP_B.Set(FigureColorsFG[F][3]);
                    // The pixel width is divided by the render texture size and multiplied by the
                    // DPI scale.
                    Renderer.SHP_XHalfLineWidth.Set(((float)HalfLineWidth) / RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                    Renderer.SHP_YHalfLineWidth.Set(((float)HalfLineWidth) / RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                    // Each line primitive uses two indices.
                    Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, g.PrimitiveCount * 2);

                    // Draw (slightly wider) lines in the background color
                    Renderer.SHP_A.Set(FigureColorsBG[F][0]);
                    Renderer.SHP_R.Set(FigureColorsBG[F][1]);
                    Renderer.SHP_G.Set(FigureColorsBG[F][2]);
                    Renderer.SHP_B.Set(FigureColorsBG[F][3]);
                    // The background pass uses 1.57 times the half-width: 2 pixels becomes 3.14.
                    Renderer.SHP_XHalfLineWidth.Set(((float)HalfLineWidth * 1.57f) / RenderSurface.control.RenderEngine.TextureWidth * (float)Renderer.DPIScale);
                    Renderer.SHP_YHalfLineWidth.Set(((float)HalfLineWidth * 1.57f) / RenderSurface.control.RenderEngine.TextureHeight * (float)Renderer.DPIScale);
                    Renderer.ExecuteTechniqueIndexed(Renderer.SHP_RenderLines, g.PrimitiveCount * 2);
                }
            }

            PolygonGeometry PointGeometry = this.IconGeometry;
            PlaceLabelGeometry LabelGeometry = this.LabelGeometry;

            // Render icons
            if (PointGeometry != null & RenderLabels)
            {
                Renderer.TXT_MetersPerPoint.Set((float)RenderSurface.viewport.GetScale(Data.DatasetLayerType.GeoPPI));

                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalEllipseInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(PointGeometry.VertexBuffer, PointGeometry.VertexSize, 0));
                Renderer.TXT_RenderGeographicalEllipseFill.GetPassByIndex(0).Apply(Renderer.device.ImmediateContext);
                // Each icon is one point vertex, expanded by the ellipse fill technique.
                Renderer.device.ImmediateContext.Draw(PointGeometry.VertexCount, 0);
            }

            // Render labels
            if (LabelGeometry != null & RenderLabels)
            {
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_GeographicalInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(LabelGeometry.VertexBuffer, LabelGeometry.VertexSize, 0));
                // Place labels are drawn with a white fill and a black border.
                Renderer.TXT_FillColor.Set(new SlimDX.Vector4(1, 1, 1, 1));
                Renderer.TXT_BorderColor.Set(new SlimDX.Vector4(0, 0, 0, 1));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderGeographicalText, LabelGeometry.VertexCount);
            }

            // Render alert
            if (AlertGeometry != null & RenderAlert)
            {
                SlimDX.Vector4 white = new SlimDX.Vector4(1, 1, 1, 1);
                SlimDX.Vector4 black = new SlimDX.Vector4(0, 0, 0, 1);
                SlimDX.Vector4 red = new SlimDX.Vector4(1, 0, 0, 1);
                // The alert is drawn with a red fill and a white border.
                Renderer.TXT_FillColor.Set(red);
                Renderer.TXT_BorderColor.Set(white);
                Renderer.device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.PointList;
                Renderer.device.ImmediateContext.InputAssembler.InputLayout = Renderer.TXT_StaticInputLayout;
                Renderer.device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new SlimDX.Direct3D11.VertexBufferBinding(AlertGeometry.VertexBuffer, AlertGeometry.VertexSize, 0));
                Renderer.ExecuteTechnique(Renderer.TXT_RenderStaticText, AlertGeometry.VertexCount);
                // Text colours are set back to white fill and black border after the alert.
                Renderer.TXT_FillColor.Set(white);
                Renderer.TXT_BorderColor.Set(black);
            }
        }
        #endregion

        #region dispose
        /// <summary>
        /// Releases each geometry object and clears the fields; null geometries are skipped.
        /// </summary>
        public void Dispose()
        {
            if (LabelGeometry != null) { LabelGeometry.Dispose(); }
            LabelGeometry = null;
            if (IconGeometry != null) { IconGeometry.Dispose(); }
            IconGeometry = null;
            if (FigureGeometries != null)
            {
                for (int F = 0; F < FigureGeometries.Count; F++)
                {
                    // Entries for empty figures are null and are skipped.
                    if (FigureGeometries[F] != null) { FigureGeometries[F].Dispose(); }
                }
            }
            FigureGeometries = null;
            if (AlertGeometry != null) { AlertGeometry.Dispose(); }
            AlertGeometry = null;
        }
        #endregion
    }
}
