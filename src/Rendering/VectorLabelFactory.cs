/*
 * Turns label text into Direct3D 11 vertex buffers with one vertex per visible glyph, using the
 * character table built from a font's records. Every builder follows the same path: it counts
 * glyphs with a positive height and sizes a DataStream and a default-usage buffer description from
 * that count. It then walks each label's characters while advancing a pen offset by unscaled
 * widths, writes one fixed-size vertex per visible glyph, rewinds the stream and creates the
 * buffer on Renderer.device. The overloads differ in where the pen starts, whether time fields or
 * a leading dot vertex are added, and whether the position is a scaled coordinate pair or a fixed
 * float origin.
 */
using GURU2.Utilities;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Linq;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace GURU2.Rendering
{
    public class VectorLabelFactory
    {
        /// <summary>
        /// All three tables are keyed by character and filled together, so a key present in one is
        /// present in all; HasGlyph checks CharacterHeights alone.
        /// </summary>
        Dictionary<char, int> CharacterIDs = new Dictionary<char, int>();
        Dictionary<char, float> CharacterWidths = new Dictionary<char, float>();
        Dictionary<char, float> CharacterHeights = new Dictionary<char, float>();
        /// <summary>
        /// Takes parallel lists in record order, so Widths and Heights need at least as many items
        /// as Characters. A character that appears twice keeps its last record: with 'A' at indexes
        /// 5 and 70, its ID becomes 70 and its width and height come from record 70.
        /// </summary>
        public VectorLabelFactory(List<char> Characters, List<float> Widths, List<float> Heights)
        {
            for (int i = 0; i < Characters.Count; i++)
            {
                if (!CharacterIDs.ContainsKey(Characters[i]))
                {
                    CharacterIDs.Add(Characters[i], (short)i);
                    CharacterWidths.Add(Characters[i], Widths[i]);
                    CharacterHeights.Add(Characters[i], Heights[i]);
                }
                CharacterIDs[Characters[i]] = (short)i;
                CharacterWidths[Characters[i]] = Widths[i];
                CharacterHeights[Characters[i]] = Heights[i];
            }
        }
        /// <summary>
        /// Starts every label's pen at (uXOff, uYOff), in the same unscaled font units as the
        /// widths. Returns null when no label has a visible glyph, so callers must handle a missing
        /// geometry.
        /// </summary>
        public PlaceLabelGeometry GeneratePlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts, float uXOff = 0, float uYOff = 0)
        {
            // Counts only characters with a height above zero, matching the vertices written
            // below. A character absent from the table throws KeyNotFoundException here, before
            // anything is allocated.
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum();
            // Vertex size in bytes: two ints, two floats and two shorts, followed by an int ID, a
            // float pad and an int label index, add up to 32.
            int NumBytes = 32;

            if (GlyphCount == 0)
            {
                return null;
            }

            DataStream dataStream;
            // The stream is sized for exactly GlyphCount vertices, so the counting rule above and
            // the skip rule in the loop must agree.
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            // Default usage with no CPU access leaves the contents fixed once the buffer is
            // created, so a changed label set needs a new buffer.
            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };

            // Coordinates drives the loop, so LabelSizes and LabelTexts need at least as many
            // entries.
            for (int i = 0; i < Coordinates.Count; i++)
            {
                float TextOffsetX = 0 + uXOff;
                float TextOffsetY = 0 + uYOff;
                // Sizes are relative to 12: a size of 18 gives 1.5, which is stored below as the
                // short 150.
                float ScaleFactor = LabelSizes[i] / 12.0f;

                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    // Zero-height characters emit no vertex but still move the pen. Because j
                    // keeps counting them, the stored position is the index in the full string.
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }
                    // Each coordinate is scaled by its own fixed factor and truncated toward zero
                    // into an int.
                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0));
                    dataStream.Write((short)(j));
                    dataStream.Write(CharacterIDs[chars[j]]);
                    dataStream.Write(0.0f);// PAD BYTE
                    // The label index links every glyph vertex back to its entry in the input
                    // lists.
                    dataStream.Write(i);

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            // Rewinds so the buffer is filled from the first vertex; the stream can be disposed
            // once the buffer has taken its data.
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            return new PlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// Works like the single-offset overload, but each label has its own offset given in scaled
        /// units. Dividing by ScaleFactor turns that offset into font units, so an offset of 10 on
        /// a size-24 label becomes 5. A size of 0 makes the float division give an infinite or NaN
        /// offset.
        /// </summary>
        public PlaceLabelGeometry GeneratePlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts, List<float> uXOff, List<float> uYOff)
        {
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum();
            int NumBytes = 32;

            if (GlyphCount == 0)
            {
                return null;
            }

            DataStream dataStream;
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };
            
            for (int i = 0; i < Coordinates.Count; i++)
            {
                
                float ScaleFactor = LabelSizes[i] / 12.0f;

                float TextOffsetX = 0 + uXOff[i] / ScaleFactor;
                float TextOffsetY = 0 + uYOff[i] / ScaleFactor;


                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }

                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0)); // FONT_SIZE
                    dataStream.Write((short)(j)); // OFFSET
                    dataStream.Write(CharacterIDs[chars[j]]); // CHARACTER ID
                    dataStream.Write(0.0f);// PAD BYTE
                    dataStream.Write(i); // COORD ID

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            return new PlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// Places each label relative to its point by anchor. The pen's start comes from the
        /// label's full width, which includes zero-height characters.
        /// </summary>
        public PlaceLabelGeometry GeneratePlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts, List<LabelAnchorPoint> Anchors)
        {
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum();
            int NumBytes = 32;

            if (GlyphCount == 0)
            {
                return null;
            }

            DataStream dataStream;
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };

            for (int i = 0; i < Coordinates.Count; i++)
            {
                float LabelWidth = GetStringWidth(LabelTexts[i]);
                float TextOffsetX = 0;
                float TextOffsetY = 0;

                // On Y, top anchors start at -10, middle ones at -5 and bottom ones at 0. Centre
                // anchors shift left by half the width and right anchors by the whole width, so a
                // MiddleCenter label 40 wide starts at (-20, -5). An anchor with no case keeps (0,
                // 0), the same as BottomLeft.
                switch (Anchors[i])
                {
                    case LabelAnchorPoint.TopCenter:
                        TextOffsetX = -0.5f * LabelWidth;
                        TextOffsetY = -10;
                        break;
                    case LabelAnchorPoint.TopRight:
                        TextOffsetX = -1f * LabelWidth;
                        TextOffsetY = -10;
                        break;
                    case LabelAnchorPoint.BottomRight:
                        TextOffsetX = -1f * LabelWidth;

                         TextOffsetY = 0;
                        break;
                    case LabelAnchorPoint.BottomLeft:
                        TextOffsetX = 0;
                        TextOffsetY = 0;
                        break;
                    case LabelAnchorPoint.MiddleLeft:
                        TextOffsetX = 0;
                        TextOffsetY = -5;
                        break;
                    case LabelAnchorPoint.MiddleCenter:
                        TextOffsetX = -0.5f * LabelWidth;
                        TextOffsetY = -5;
                        break;
                }

                float ScaleFactor = LabelSizes[i] / 12.0f;

                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }

                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0));
                    dataStream.Write((short)(j));
                    dataStream.Write(CharacterIDs[chars[j]]);
                    dataStream.Write(0.0f);// PAD BYTE
                    dataStream.Write(i);

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            return new PlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// Places each label around its point from an angle and a radius. AngleOffsets is changed
        /// in place: NaN becomes 0 and values are clamped to -180..180, so the caller's list holds
        /// these values afterwards.
        /// </summary>
        public PlaceLabelGeometry GeneratePlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts, List<double> AngleOffsets, List<double> Radii)
        {
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum();
            int NumBytes = 32;

            if (GlyphCount == 0)
            {
                return null;
            }

            DataStream dataStream;
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };

            for (int i = 0; i < Coordinates.Count; i++)
            {

                float LabelWidth = GetStringWidth(LabelTexts[i]);
                float TextOffsetX = 0;
                float TextOffsetY = 0;
                
                if (double.IsNaN(AngleOffsets[i]))
                {
                    AngleOffsets[i] = 0;
                }
                if (AngleOffsets[i] < -180)
                {
                    AngleOffsets[i] = -180;
                } else if(AngleOffsets[i] > 180)
                {
                    AngleOffsets[i] = 180;
                }

                // Proclivity for up ward
                TextOffsetY = -1.0f * LabelSizes[i] / 4.0f;
                // An angle of exactly 0 centres the label and moves Y by +0.66 of the radius; ±180
                // centres it and moves Y by -0.66 of the radius. Other positive angles start the
                // label at the point, and negative ones end it there, each moved by sin times 0.33
                // and cos times 0.66 of the radius. At angle 0 with size 12, radius 30 and width
                // 40, the pen starts at (-20, -3 + 19.8 = 16.8).
                if (AngleOffsets[i] == 0)
                {
                    TextOffsetX = -0.5f * LabelWidth;
                    TextOffsetY += (float)Radii[i] * 0.66f;
                }
                else if (AngleOffsets[i] == 180 || AngleOffsets[i] == -180)
                {
                    TextOffsetX = -0.5f * LabelWidth;
                    TextOffsetY += (float)Radii[i] * -1.0f * 0.66f;
                }
                else if(AngleOffsets[i] > 0)
                {
                    TextOffsetX += (float)(Math.Sin(AngleMath.Radians(AngleOffsets[i])) * (Radii[i]) *0.33);
                    TextOffsetY += (float)(Math.Cos(AngleMath.Radians(AngleOffsets[i])) * (Radii[i]) * 0.66);
                } else if(AngleOffsets[i] < 0)
                {
                    TextOffsetX = -1f * LabelWidth;
                    TextOffsetX += (float)(Math.Sin(AngleMath.Radians(AngleOffsets[i])) * (Radii[i]) * 0.33);
                    TextOffsetY += (float)(Math.Cos(AngleMath.Radians(AngleOffsets[i])) * (Radii[i]) * 0.66);
                }


                float ScaleFactor = LabelSizes[i] / 12.0f;

                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }

                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0));
                    dataStream.Write((short)j);
                    dataStream.Write(CharacterIDs[chars[j]]);
                    dataStream.Write(0.0f);// PAD BYTE
                    dataStream.Write(i);

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            return new PlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// Works like the fixed-offset builder with the pen at (4, 4), but adds each label's start
        /// time and duration as two uints, making 40-byte vertices.
        /// </summary>
        public TemporalPlaceLabelGeometry GenerateTemporalPlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts, List<uint> UnixTimes, List<uint> Durations)
        {
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum();
            int NumBytes = 40;

            if (GlyphCount == 0)
            {
                return null;
            }

            DataStream dataStream;
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };
            // Tracks the latest start plus duration. It is updated only inside the glyph loop, so
            // labels without a visible glyph never affect it.
            uint maxUnixTime = 0;
            for (int i = 0; i < Coordinates.Count; i++)
            {
                float TextOffsetX = 0+4;
                float TextOffsetY = 0+4;
                
                
                float ScaleFactor = LabelSizes[i] / 12.0f;

                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }

                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0)); // FONT_SIZE
                    dataStream.Write((short)(j)); // OFFSET
                    dataStream.Write(CharacterIDs[chars[j]]); // CHARACTER ID
                    dataStream.Write(0.0f);// PAD BYTE
                    dataStream.Write(i); // COORD ID
                    dataStream.Write(UnixTimes[i]);
                    dataStream.Write(Durations[i]);
                    // The uint addition is unchecked by default, so a sum past uint.MaxValue wraps
                    // to a small value and will not raise the maximum.
                    if(UnixTimes[i]+Durations[i] > maxUnixTime)
                    {
                        maxUnixTime = UnixTimes[i] + Durations[i];
                    }

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            // The first label's time is the start and the span runs to the latest end. For
            // example, times 100 and 150 with durations 60 and 20 give a start of 100 and a span
            // of 70.
            return new TemporalPlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount, UnixTimes[0], maxUnixTime - UnixTimes[0]);
        }
        /// <summary>
        /// Writes a dot vertex at each point before its text, so GlyphCount adds one per label and
        /// this builder never returns null.
        /// </summary>
        public PlaceLabelGeometry GenerateDottedPlaceLabelVBO(List<double[]> Coordinates, List<float> LabelSizes, List<string> LabelTexts)
        {
            int GlyphCount = LabelTexts.Select(x => x.ToArray().Where(y => CharacterHeights[y] > 0).Count()).Sum()+Coordinates.Count;
            int NumBytes = 32;

            DataStream dataStream;
            dataStream = new DataStream(GlyphCount * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * GlyphCount,
                StructureByteStride = NumBytes
            };

            for (int i = 0; i < Coordinates.Count; i++)
            {
                // The dot is drawn at 1.5 times the label scale: a size-12 label gives a dot scale
                // of 1.5, stored as 150, while its text stays at 100.
                float Divfactor = 1.5f;
                
                float ScaleFactor = LabelSizes[i] / 12.0f * Divfactor;

                // DOT
                dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                // The dot has fixed offsets of -2.25 and -4.5 font units, position 0 and a fixed
                // character ID, and it shares the label index with the text that follows.
                dataStream.Write(-1.5f*Divfactor);
                dataStream.Write(-3 * Divfactor);
                dataStream.Write((short)(ScaleFactor * 100.0));
                dataStream.Write((short)(0));
                dataStream.Write(829);
                dataStream.Write(0.0f);// PAD BYTE
                dataStream.Write(i);


                // The text pen starts at (4, 4) regardless of label size, as in the timed builder.
                float TextOffsetX = 0 + 4;
                float TextOffsetY = 0 + 4;


                ScaleFactor = LabelSizes[i] / 12.0f;

                char[] chars = LabelTexts[i].ToCharArray();
                for (int j = 0; j < chars.Length; j++)
                {
                    if (CharacterHeights[chars[j]] == 0)
                    {
                        TextOffsetX += CharacterWidths[chars[j]];
                        continue;
                    }


                    dataStream.Write((int)(Coordinates[i][0] * 11930464.711111111));
                    dataStream.Write((int)(Coordinates[i][1] * 23860929.422222222));
                    dataStream.Write(TextOffsetX);
                    dataStream.Write(TextOffsetY);
                    dataStream.Write((short)(ScaleFactor * 100.0));
                    dataStream.Write((short)(j));
                    dataStream.Write(CharacterIDs[chars[j]]);
                    dataStream.Write(0.0f);// PAD BYTE
                    dataStream.Write(i);

                    TextOffsetX += CharacterWidths[chars[j]];
                }
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();

            return new PlaceLabelGeometry(glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// One label at a fixed origin. Every vertex carries label index 0, and the returned width
        /// is unscaled. Text with no visible glyph gives an empty label: the device refuses an empty
        /// buffer, so it gets room for one vertex, and VertexCount stays 0.
        /// </summary>
        public StaticLabelGeometry GenerateStaticLabelVBO(float[] Origin, float[] Offset, string Text, float Size, LabelAnchorPoint Anchor)
        {
            float LabelWidth = GetStringWidth(Text);
            int GlyphCount = Text.ToCharArray().Where(y => CharacterHeights[y] > 0).Count();
            int NumBytes = 32;

            DataStream dataStream = new DataStream(Math.Max(GlyphCount, 1) * NumBytes, true, true);

            BufferDescription buffDesc = new BufferDescription
            {
                BindFlags = BindFlags.VertexBuffer,
                Usage = ResourceUsage.Default,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                SizeInBytes = NumBytes * Math.Max(GlyphCount, 1),
                StructureByteStride = NumBytes
            };

            float ScaleFactor = Size / 12.0f;
            float TextOffsetX = 0;
            float TextOffsetY = 0;
            // Uses the same anchor rules as the anchor overload, then adds Offset to both axes;
            // Offset needs at least two items.
            switch (Anchor)
            {
                case LabelAnchorPoint.TopCenter:
                    TextOffsetX = -0.5f * LabelWidth + Offset[0];
                    TextOffsetY = -10 + Offset[1];
                    break;
                case LabelAnchorPoint.TopRight:
                    TextOffsetX = -1f * LabelWidth + Offset[0];
                    TextOffsetY = -10 + Offset[1];
                    break;
                case LabelAnchorPoint.BottomRight:
                    TextOffsetX = -1f * LabelWidth + Offset[0];

                    TextOffsetY = Offset[1];
                    break;
                case LabelAnchorPoint.BottomLeft:
                    TextOffsetX = Offset[0];
                    TextOffsetY = Offset[1];
                    break;
                case LabelAnchorPoint.MiddleLeft:
                    TextOffsetX = 0 + Offset[0];
                    TextOffsetY = -5 + Offset[1];
                    break;
                case LabelAnchorPoint.MiddleCenter:
                    TextOffsetX = -0.5f * LabelWidth + Offset[0];
                    TextOffsetY = -5 + Offset[1];
                    break;
            }

            char[] chars = Text.ToCharArray();
            for (int j = 0; j < chars.Length; j++)
            {
                if (CharacterHeights[chars[j]] == 0)
                {
                    TextOffsetX += CharacterWidths[chars[j]];
                    continue;
                }
                // The origin goes in as two floats, not as scaled ints, so the first eight bytes
                // hold floats here where the other builders store ints.
                dataStream.Write(Origin[0]);
                dataStream.Write(Origin[1]);
                dataStream.Write(TextOffsetX);
                dataStream.Write(TextOffsetY);
                dataStream.Write((short)(ScaleFactor * 100.0));
                dataStream.Write((short)(j));
                dataStream.Write(CharacterIDs[chars[j]]);
                dataStream.Write(0.0f);// PAD BYTE
                dataStream.Write(0);

                TextOffsetX += CharacterWidths[chars[j]];
            }
            dataStream.Position = 0;
            Buffer glyphVBO = new Buffer(Renderer.device, dataStream, buffDesc);
            dataStream.Dispose();
            return new StaticLabelGeometry(LabelWidth, glyphVBO, NumBytes, GlyphCount);
        }
        /// <summary>
        /// Only tests membership. The builders index the tables directly and throw on any missing
        /// character, so text can be checked with this method first.
        /// </summary>
        public bool HasGlyph(char c) {
            return CharacterHeights.ContainsKey(c);
        }
        /// <summary>
        /// Sums raw font-unit widths, including zero-height characters, so an empty string gives 0.
        /// A character missing from the table takes the width of the last entry in
        /// CharacterWidths.Values, and with an empty table that Last call throws.
        /// </summary>
        public float GetStringWidth(string text)
        {
            float fac = 1.0f;
            return text.ToCharArray().Select(x => {
                float ret;
                if(CharacterWidths.TryGetValue(x, out ret) == false)
                {
                    return CharacterWidths.Values.Last();
                }
                return ret * fac;
            }).Sum();
        }
    }

}
