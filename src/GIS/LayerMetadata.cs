/*
 * Holds the state of GIS layers, shapefile packages and their feature layers, and reads and writes
 * a package's settings as text. ShapefileMetadata.ToStream writes one line per setting: a
 * four-letter key, a space, then the value. FromStream takes the key from the first four
 * characters and the value from the sixth onwards, so both methods must keep that layout. Feature
 * layer lines follow their FLYR line, and FromStream applies each one to the feature layer opened
 * most recently.
 */
using GURU2.GIS.RTree;
using GURU2.Rendering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace GURU2.GIS
{
    /// <summary>
    /// Tree-view state shared by GIS layers, shapefile packages and feature layers.
    /// </summary>
    public class LayerMetadata
    {
        public bool TVISelected;
        public bool TVIExpanded;
    }

    /// <summary>
    /// A named map layer grouping shapefile packages by name (GIS.cfg).
    /// </summary>
    public class GISLayerMetadata : LayerMetadata
    {
        public string Name;
        public bool Render = true;
        public int DrawIndex;
        public List<ShapefileMetadata> SHPMetadata = new List<ShapefileMetadata>();
        public List<string> SHPNames = new List<string>();
        public List<bool> SHPVisibility = new List<bool>();
        public List<bool[]> LYRVisibility = new List<bool[]>();

        public GISLayerMetadata(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Style and scale range of a subset of a package's features.
    /// </summary>
    public class FeatureLayerMetadata : LayerMetadata
    {
        public string Name;
        public bool Render = true;
        public bool EnableFG, EnableBG, EnableFill, EnableLookup;
        public bool OverlayFG, OverlayBG, OverlayFill;
        public double ThicknessFG, ThicknessBG;
        /// <summary>
        /// ToStream writes these with the R format in the invariant culture, so a reloaded value
        /// equals the saved one exactly.
        /// </summary>
        public double MinScale, MaxScale;
        public Color ForeColor, BgndColor, FillColor;
        public string LabelFormat = "";
        public float DrawDepth;
        public TextureObject2D MembershipTexture;
        public int MembershipRows;
        public RTree<int> SpatialIndex;
        /// <summary>
        /// The owning package, set by FromStream when the FLYR line creates this layer.
        /// </summary>
        public ShapefileMetadata sm;
    }

    /// <summary>
    /// A shapefile package (GPK.SHP.*.zip) and its render state. The package's metadata.txt holds
    /// one "KEY value" line per setting, in the form ToStream writes and FromStream reads.
    /// </summary>
    public class ShapefileMetadata : LayerMetadata
    {
        public string Name;
        public string Path;
        public string Type;
        public int Records;
        public int Parts;
        public int Size;
        public string LookupFormat = "";
        public bool LoadGeometry = true;
        public bool Render = true;
        public bool UncommittedChanges;
        /// <summary>
        /// FieldNames, FieldTypes and FieldUniqueValueCount are parallel lists: ToStream reads all
        /// three at the same index, so they must stay the same length.
        /// </summary>
        public List<string> FieldNames = new List<string>();
        public List<char> FieldTypes = new List<char>();
        public List<int> FieldUniqueValueCount = new List<int>();
        public List<FeatureLayerMetadata> FeatureLayers = new List<FeatureLayerMetadata>();
        public GISGeometry Vertices;
        public GISGeometry Fill;
        public PlaceLabelGeometry Labels;
        public RTree<int> SpatialIndex;
        public int[] SpatialIndexIDMap;
        public readonly object PackageLock = new object();

        public ShapefileMetadata(string path)
        {
            Path = path;
        }

        public void ToStream(Stream s)
        {
            // Writes UTF-8 without a byte order mark, and the final true leaves s open after the
            // writer is done. The Flush at the end pushes the buffered text into s.
            StreamWriter sw = new StreamWriter(s, new System.Text.UTF8Encoding(false), 1024, true);
            sw.WriteLine("NAME " + Name);
            sw.WriteLine("TYPE " + Type);
            sw.WriteLine("RCDS " + Records);
            sw.WriteLine("PRTS " + Parts);
            sw.WriteLine("SIZE " + Size);
            // Booleans are written as True or False, which are the forms bool.Parse accepts when
            // the file is read back.
            sw.WriteLine("LOAD " + LoadGeometry);
            sw.WriteLine("RNDR " + Render);
            sw.WriteLine("LKUP " + LookupFormat);
            for (int i = 0; i < FieldNames.Count; i++)
                sw.WriteLine("FILD " + FieldNames[i] + "\t" + FieldTypes[i] + "\t" + FieldUniqueValueCount[i]);
            foreach (FeatureLayerMetadata fl in FeatureLayers)
            {
                sw.WriteLine("FLYR " + fl.Name);
                // The eight flags are written in the order FromStream reads them, v[0] to v[7].
                // Changing either side alone misreads every layer.
                sw.WriteLine("FREN " + fl.Render + " " + fl.EnableFG + " " + fl.EnableBG + " " + fl.EnableFill + " " + fl.OverlayFG + " " + fl.OverlayBG + " " + fl.OverlayFill + " " + fl.EnableLookup);
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "FNUM {0:R} {1:R} {2:R} {3:R}", fl.ThicknessFG, fl.ThicknessBG, fl.MinScale, fl.MaxScale));
                sw.WriteLine("FCOL " + Hex(fl.ForeColor) + " " + Hex(fl.BgndColor) + " " + Hex(fl.FillColor));
                sw.WriteLine("FLBL " + fl.LabelFormat);
            }
            sw.Flush();
        }

        /// <summary>
        /// Reads metadata.txt of the package at path. Unknown keys are skipped; a malformed
        /// value throws.
        /// </summary>
        public static ShapefileMetadata FromStream(string path, Stream s)
        {
            ShapefileMetadata sm = new ShapefileMetadata(path);
            FeatureLayerMetadata fl = null;
            // Disposing the reader also closes s, so the caller cannot use the stream afterwards.
            using (StreamReader sr = new StreamReader(s))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines shorter than 4 characters hold no key and are skipped.
                    if (line.Length < 4)
                        continue;
                    // The value starts after the key and one separator. A line of 4 or 5
                    // characters has an empty value.
                    string value = line.Length > 5 ? line.Substring(5) : "";
                    // This split on spaces and tabs serves the multi-value keys. NAME, TYPE, LKUP,
                    // FLYR and FLBL use the whole value, so their values may contain spaces.
                    string[] v = value.Split(' ', '\t');
                    switch (line.Substring(0, 4))
                    {
                        case "NAME": sm.Name = value; break;
                        case "TYPE": sm.Type = value; break;
                        case "RCDS": sm.Records = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "PRTS": sm.Parts = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "SIZE": sm.Size = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "LOAD": sm.LoadGeometry = bool.Parse(value); break;
                        case "RNDR": sm.Render = bool.Parse(value); break;
                        case "LKUP": sm.LookupFormat = value; break;
                        case "FILD":
                            v = value.Split('\t');
                            sm.FieldNames.Add(v[0]);
                            // Keeps only the first character of the type part, matching the single
                            // char that ToStream wrote.
                            sm.FieldTypes.Add(v[1][0]);
                            sm.FieldUniqueValueCount.Add(int.Parse(v[2], CultureInfo.InvariantCulture));
                            break;
                        case "FLYR":
                            // The FREN, FNUM, FCOL and FLBL lines write to fl, so they must come
                            // after a FLYR line; each applies to the layer opened here.
                            fl = new FeatureLayerMetadata() { Name = value, sm = sm };
                            sm.FeatureLayers.Add(fl);
                            break;
                        case "FREN":
                            fl.Render = bool.Parse(v[0]);
                            fl.EnableFG = bool.Parse(v[1]);
                            fl.EnableBG = bool.Parse(v[2]);
                            fl.EnableFill = bool.Parse(v[3]);
                            fl.OverlayFG = bool.Parse(v[4]);
                            fl.OverlayBG = bool.Parse(v[5]);
                            fl.OverlayFill = bool.Parse(v[6]);
                            fl.EnableLookup = bool.Parse(v[7]);
                            break;
                        case "FNUM":
                            fl.ThicknessFG = double.Parse(v[0], CultureInfo.InvariantCulture);
                            fl.ThicknessBG = double.Parse(v[1], CultureInfo.InvariantCulture);
                            fl.MinScale = double.Parse(v[2], CultureInfo.InvariantCulture);
                            fl.MaxScale = double.Parse(v[3], CultureInfo.InvariantCulture);
                            break;
                        case "FCOL":
                            fl.ForeColor = FromHex(v[0]);
                            fl.BgndColor = FromHex(v[1]);
                            fl.FillColor = FromHex(v[2]);
                            break;
                        case "FLBL": fl.LabelFormat = value; break;
                    }
                }
            }
            // NAME is the only required key. Every other field keeps its default when its line is
            // missing.
            if (sm.Name == null)
                throw new InvalidDataException("Package metadata has no name.");
            return sm;
        }

        private static string Hex(Color c)
        {
            // Eight hex digits in AARRGGBB order: opaque red is FFFF0000.
            return c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        private static Color FromHex(string s)
        {
            // Parses the text as hex and takes one byte per channel from the top down: 80FF0000
            // gives alpha 0x80, red 0xFF, and green and blue 0.
            uint argb = uint.Parse(s, NumberStyles.HexNumber);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    /// <summary>
    /// A row of the package attribute list: field name, dBase type and unique value count.
    /// </summary>
    public class ShapefileAttributeRow
    {
        public string Field { get; set; }
        public char Type { get; set; }
        public int Unique { get; set; }
    }
}
