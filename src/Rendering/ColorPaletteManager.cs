/*
 * Keeps a process-wide registry of colour palettes, keyed by file name, and maps string keys to
 * palette instances. LoadAll fills Palettes from .pal files and then makes sure "carbone42" is
 * present. ReadConfiguration builds PaletteInstances from Palettes.cfg and only keeps names
 * already in Palettes, so palettes must be loaded first. Get resolves a key through a cache, then
 * through each instance's assignments, and otherwise falls back to a new instance of "carbone42".
 * WriteConfiguration writes the line format that ReadConfiguration parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace GURU2.Rendering
{
    public class ColorPaletteManager
    {
        /// <summary>
        /// Keyed by ColorPalette.FileName; Load and LoadDefault use Add, which throws
        /// ArgumentException if that name is already registered.
        /// </summary>
        public static Dictionary<string, ColorPalette> Palettes = new Dictionary<string, ColorPalette>();

        /// <summary>
        /// Keys that fell back to the default palette, each mapped to its own instance.
        /// </summary>
        private static Dictionary<string, ColorPaletteInstance> DefaultPalettes = new Dictionary<string, ColorPaletteInstance>();
        /// <summary>
        /// Key to resolved instance. An entry stays until RemoveFromCache or ClearCache, so edits
        /// to assignments do not reach keys that are already cached.
        /// </summary>
        private static Dictionary<string, ColorPaletteInstance> CachedInstances = new Dictionary<string, ColorPaletteInstance>();

        public static List<ColorPaletteInstance> PaletteInstances = new List<ColorPaletteInstance>();

        public static void ReadConfiguration()
        {
            string ConFile = Utilities.ApplicationData.Folders["Configuration"] + "Palettes.cfg";

            // Cleared before reading, so a failed read leaves only the instances added before the
            // failure.
            PaletteInstances.Clear();

            try
            {
                StreamReader SR = new StreamReader(new FileStream(ConFile, FileMode.Open));
                // Lines split on '\n' with empty entries removed, so the blank separator lines
                // WriteConfiguration emits disappear; '\r' is stripped per line to handle CRLF
                // files.
                string[] File = SR.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // CPI stays null until a known palette name is read, so comment and assignment
                // lines before that are dropped; an unknown name leaves CPI unchanged.
                ColorPaletteInstance CPI = null;

                for (int i = 0; i < File.Length; i++)
                {
                    string TempLine = File[i].Replace("\r", "");

                    if (TempLine.StartsWith("PaletteName:"))
                    {
                        string PaletteName = TempLine.Replace("PaletteName:", "");

                        if (Palettes.ContainsKey(PaletteName))
                        {
                            CPI = Palettes[PaletteName].GetInstance();
                            PaletteInstances.Add(CPI);
                        }
                    }

                    // These tests use the raw line; Trim then removes any trailing '\r' before the
                    // prefix is cut off.
                    if (File[i].StartsWith("PaletteComment:") && CPI != null)
                        CPI.Comments = File[i].Trim().Replace("PaletteComment:", "");

                    // Each assignment is a key that Get matches exactly.
                    if (File[i].StartsWith("PaletteAssignment:") && CPI != null)
                        CPI.Assignments.Add(File[i].Trim().Replace("PaletteAssignment:", ""));

                }

                SR.Close();
            }
            catch
            {
                // Any failure, including a missing file, ends up here after printing.
                Utilities.ApplicationData.Print("Unable to read palette configuration.");
            }

            RGB_Ramps["CPSD-88D"] = new float[][] { new float[] { }, new float[] { }, new float[] { } };
        }

        public static void WriteConfiguration()
        {
            string ConFile = Utilities.ApplicationData.Folders["Configuration"] + "Palettes.cfg";

            try
            {
                // FileMode.Create truncates an existing file, so the file holds exactly the
                // current PaletteInstances.
                StreamWriter SW = new StreamWriter(new FileStream(ConFile, FileMode.Create));

                foreach (ColorPaletteInstance I in PaletteInstances)
                {
                    // Writes FileName, the same key Palettes uses, so ReadConfiguration can find
                    // the palette again.
                    SW.WriteLine("PaletteName:" + I.ColorPalette.FileName);
                    SW.WriteLine("PaletteComment:" + I.Comments);

                    foreach (string S in I.Assignments)
                    {
                        SW.WriteLine("PaletteAssignment:" + S);
                    }

                    // Blank line between blocks; the reader ignores it.
                    SW.WriteLine();
                }

                SW.Close();

            }
            catch
            {
                Utilities.ApplicationData.Print("Unable to write palette configuration.");
            }

        }

        public static void LoadAll(string folder)
        {
            // The EndsWith test is case-sensitive, so ".PAL" files are skipped.
            foreach (string S in Directory.GetFiles(folder).Where(x => x.EndsWith(".pal")).ToArray())
                Load(S);

            VerifyDefault();
        }

        public static void VerifyDefault()
        {
            // "carbone42" is the palette Get falls back to for any unassigned key.
            if (!Palettes.Keys.Contains("carbone42"))
            {
                MessageBox.Show("It appears GURU2's default color palette is missing. If you removed it, you may disregard this message. " +
                    "Otherwise, it is likely your installation did not work correctly or is outdated. Please download the current installer and reinstall.",
                    "Missing Files", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                LoadDefault();
            }
        }

        public static void Load(string path)
        {
            ColorPalette CP = new ColorPalette(path);
            Palettes.Add(CP.FileName, CP);
        }

        public static void LoadDefault()
        {
            ColorPalette CP = new ColorPalette();
            Palettes.Add(CP.FileName, CP);
        }

        public static void LoadNonFile()
        {
        }

        /// <summary>
        /// Lookup order is cache, then the first instance in PaletteInstances whose Assignments
        /// contain k, then a new default instance; both found and fallback results are cached under
        /// k.
        /// </summary>
        public static ColorPaletteInstance Get(string k)
        {
            ColorPaletteInstance PI;

            if (CachedInstances.ContainsKey(k)) return CachedInstances[k];
            else
            {
                // Loop through all instances to see if one is assigned
                foreach (ColorPaletteInstance I in PaletteInstances)
                {
                    // List order decides when several instances claim the same key.
                    if (I.Assignments.Contains(k))
                    {
                        CachedInstances.Add(k, I);
                        return I;
                    }
                }

                // If no assignments are made, assign the default
                PI = Palettes["carbone42"].GetInstance();

                // Each unassigned key gets its own default instance, not one shared instance.
                if (!DefaultPalettes.ContainsKey(k)) DefaultPalettes.Add(k, PI);
                if (!CachedInstances.ContainsKey(k)) CachedInstances.Add(k, PI); 

                return PI;
            }
        }

        public static void RemoveFromCache(string k)
        {
            if (CachedInstances.ContainsKey(k)) CachedInstances.Remove(k);
        }

        public static void ClearCache()
        {
            CachedInstances.Clear();
            // After the cache is cleared, everything is re-rendered so each key is resolved again
            // through Get.
            Renderer.RerenderAll();
        }

        public static void DisposeAll()
        {
            // Disposes every palette but leaves them in the dictionary.
            foreach (ColorPalette CP in Palettes.Values)
                CP.Dispose();
        }

        public static Dictionary<string, float[][]> RGB_Ramps = new Dictionary<string, float[][]>();
    }
}
