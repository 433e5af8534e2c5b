/*
 * Reads place records from a comma-delimited file with quoted fields. Each data row becomes an
 * entry that is kept in a list and also indexed as a zero-size rectangle in an R-tree. Once
 * loading is done, the entries are ranked by population to derive three font-size thresholds, then
 * renumbered in ascending population order. Finally they are turned into label geometry built from
 * parallel lists of coordinates, font sizes and names.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GURU2.GIS
{
    public class PlacemarkSet
    {

        public List<PlacemarkEntry> Entries = new List<PlacemarkEntry>();

        public RTree.RTree<PlacemarkEntry> SpatialIndex = new RTree.RTree<PlacemarkEntry>();
        
        public Rendering.PlaceLabelGeometry LabelGeometry;

        public PlacemarkSet(string file, bool merz = false) {

            using (TextFieldParser TFParser = new TextFieldParser(file)) {
                TFParser.TextFieldType = FieldType.Delimited;
                TFParser.SetDelimiters(",");
                TFParser.HasFieldsEnclosedInQuotes = true;
                // The header row is skipped. The threshold step below indexes into Entries, so the
                // file needs at least one data row after the header.
                TFParser.ReadFields(); //bypass first row

                while (!TFParser.EndOfData) {
                    // Every quote character left in a field after parsing is stripped before
                    // conversion.
                    string[] parts = TFParser.ReadFields().Select(x => x.Replace("\"", "")).ToArray();

                    PlacemarkEntry pe = new PlacemarkEntry(parts[0],
                        Convert.ToSingle(parts[8], CultureInfo.InvariantCulture),
                        Convert.ToSingle(parts[9], CultureInfo.InvariantCulture),
                        (int)Convert.ToSingle(parts[10], CultureInfo.InvariantCulture));

                    Entries.Add(pe);
                    SpatialIndex.Add(new RTree.Rectangle(pe.Longitude, pe.Latitude, pe.Longitude, pe.Latitude, 0, 0), pe);
                }
            }
             //sort the entries by population to generate font sizes
             Entries = Entries.OrderByDescending(x => x.Population).ToList();
            // Thresholds are the populations found at ranks 0.1%, 1% and 5%, largest first. With
            // 5000 entries those are indices 5, 50 and 250.
            int[] fthresh = new List<int>() { Entries[(int)(Entries.Count * 0.001)].Population, Entries[(int)(Entries.Count * 0.01)].Population, Entries[(int)(Entries.Count * 0.05)].Population }.ToArray();

            //sort the entries by ascending population to give entries an ID it can be referenced from
            Entries = Entries.OrderBy(x => x.Population).ToList();
            // After the ascending sort, an ID equals its list position, so the least populous
            // entry gets 0.
            for (int ctr = 0; ctr < Entries.Count; ctr++) {
                Entries[ctr].ID = ctr;
            }

            //create labels
            List<double[]> pts = Entries.Select(x => new double[] { x.Longitude, x.Latitude }).ToList();
            List<float> fonts = Entries.Select(x => x.GetFontSize(fthresh, Rendering.Renderer.BasePlaceLabelFontSize)).ToList();
            List<string> names = Entries.Select(x => x.Name).ToList();
            // Only the label text is altered here; the Name of each entry stays as it was read.
            if (merz) {
                names = Entries.Select(x => x.Name.Replace('a', 'e').Replace('A', 'E')).ToList();
            }
            LabelGeometry = Rendering.Renderer.OpenSans.labelFactory.GenerateDottedPlaceLabelVBO(pts, fonts, names);
        }
    }


   
}
