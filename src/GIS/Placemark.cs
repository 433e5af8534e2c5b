/*
 * Keeps a shared in-memory list of named latitude/longitude marks, saves and loads it as
 * comma-separated lines in Placemarks.cfg in the configuration folder, and builds one label
 * geometry for the whole list. LoadFromFile adds the parsed lines to CurrentMarks and then calls
 * RegeneratePlacemarks. After any other change to CurrentMarks, RegeneratePlacemarks must be
 * called before PlacemarkGeometry reflects it, and SaveToFile writes the list back. Each new
 * Placemark takes the next number from a static counter that starts at 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

using GURU2.Data;
using GURU2.Rendering;
using GURU2.Utilities;
using System.Globalization;
using System.Linq;

namespace GURU2.GIS
{
    public class Placemark
    {
        public static List<Placemark> CurrentMarks = new List<Placemark>();

        private static int CurrentSequenceNumber = 1;

        public bool Dot = false;
        public string Name = "";
        public double Latitude = double.NegativeInfinity;
        public double Longitude = double.NegativeInfinity;
        public int SequenceNumber = -1;

        public static PlaceLabelGeometry PlacemarkGeometry;

        public static bool Render = true;

        public Placemark()
        {
            // The counter advances even for marks built by FromString, which then overwrites this
            // number with the saved one.
            SequenceNumber = CurrentSequenceNumber++;
        }

        /// <summary>
        /// Writes PLACEMARK, sequence number, name, latitude and longitude followed by a trailing
        /// comma. Numbers use the invariant culture, so FromString reads them back the same way
        /// under any locale.
        /// </summary>
        public override string ToString()
        {
            // Convert to string
            return "PLACEMARK," +
                SequenceNumber.ToString(CultureInfo.InvariantCulture) + "," +
                Name + "," +
                Latitude.ToString(CultureInfo.InvariantCulture) + "," +
                Longitude.ToString(CultureInfo.InvariantCulture) + ",";

        }
        /// <summary>
        /// Fields are read by position from index 1, since index 0 holds the PLACEMARK tag. A
        /// too-short array or an unparsable number returns null instead of throwing.
        /// </summary>
        public static Placemark FromString(string[] Elements)
        {
            try
            {
                int p = 1;
                // Convert from string
                Placemark pm = new Placemark();
                pm.SequenceNumber = Convert.ToInt32(Elements[p++]);
                pm.Name = Elements[p++];
                pm.Latitude = Convert.ToDouble(Elements[p++], System.Globalization.CultureInfo.InvariantCulture);
                pm.Longitude = Convert.ToDouble(Elements[p++], System.Globalization.CultureInfo.InvariantCulture);

                return pm;
            }
            catch (Exception)
            {
                return null;
            }

        }

        public static void LoadFromFile()
        {
            string FilePath = ApplicationData.Folders["Configuration"] + "Placemarks.cfg";
            if (File.Exists(FilePath) == false) return;

            // Read the file into a string array of lines
            string[] lines = File.ReadAllLines(FilePath);
            // Marks are appended to CurrentMarks without clearing it first, and lines with any
            // other first field are ignored.
            foreach (string currentline in lines)
            {
                string[] elements = currentline.Split(new char[] { ',' });
                if (elements[0] == "PLACEMARK")
                {
                    Placemark pm = Placemark.FromString(elements);
                    if (pm != null)
                        CurrentMarks.Add(pm);
                }
            }
            RegeneratePlacemarks();
        }

        public static void RegeneratePlacemarks()
        {
            // The new geometry is built and published before the old one is disposed. With no
            // marks, PlacemarkGeometry becomes null. Points are passed as longitude then latitude,
            // and every label gets the same base font size.
            var oldGeo = PlacemarkGeometry;
            PlaceLabelGeometry newGeo = null;
            if (CurrentMarks.Count > 0)
            {
                newGeo = Renderer.OpenSans.labelFactory.GenerateDottedPlaceLabelVBO(
                      CurrentMarks.Select(x => new double[] { x.Longitude, x.Latitude }).ToList(),
                      CurrentMarks.Select(x => (float) Renderer.BasePlaceLabelFontSize).ToList(),
                      CurrentMarks.Select(x => x.Name).ToList());

            }
            PlacemarkGeometry = newGeo;
            if (oldGeo != null) oldGeo.Dispose();
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so the file ends up holding exactly the
        /// current list, one ToString line per mark.
        /// </summary>
        public static void SaveToFile()
        {
            // Save placemarks to persistent storage
            StreamWriter writer = new StreamWriter(new FileStream(ApplicationData.Folders["Configuration"] + "Placemarks.cfg", FileMode.Create));
            for (int i = 0; i < CurrentMarks.Count; i++)
            {
                writer.WriteLine(CurrentMarks[i].ToString());
            }
            writer.Close();
        }


        public static void Draw(RenderSurface RenderSurface, RenderCoordinates RenderParameters)
        {

            if (RenderSurface == null)
                return;
            if (RenderSurface.viewport == null)
                return;

            DataBinding db = RenderSurface.dataBinding;
            DatasetLayer DSet = null;

            if (db != null)
            {
                DSet = db.GetSelectedDatasetLayer(RenderSurface.Product);
            }

            // Falls back to GeoPPI when there is no data binding or no selected layer.
            DatasetLayerType type = DatasetLayerType.GeoPPI;
            if (DSet != null)
                type = DSet.Type;
        }
    }
}
