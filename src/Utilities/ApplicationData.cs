using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace GURU2.Utilities
{
    /// <summary>
    /// The program's folders. Every path ends with a separator, since callers append file names
    /// directly.
    /// </summary>
    public static class ApplicationData
    {
        public static readonly Dictionary<string, string> Folders = new Dictionary<string, string>();

        private static readonly string[] DataFolders =
        {
            "Configuration", "Exports", "Staging", "Polling", "Test", "IOP", "Deployments", "GIS",
            "Archive", "Palettes", "Logs", "OpenStreetMap", "Navigation"
        };

        /// <summary>
        /// Executable is the program's folder (its Resources are read from there). Root is GURU2
        /// under the user's local application data; the other folders sit in Root and are created
        /// when missing.
        /// </summary>
        public static void SetupFolders()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GURU2") + Path.DirectorySeparatorChar;
            Folders["Executable"] = AppContext.BaseDirectory;
            Folders["Root"] = root;
            Directory.CreateDirectory(root);

            foreach (string name in DataFolders)
            {
                Folders[name] = root + name + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(Folders[name]);
            }

            // The palettes shipped beside the program are copied in once; the user's copies win.
            string shipped = Path.Combine(Folders["Executable"], "Palettes");
            if (Directory.Exists(shipped))
            {
                foreach (string pal in Directory.GetFiles(shipped, "*.pal"))
                {
                    string target = Folders["Palettes"] + Path.GetFileName(pal);
                    if (!File.Exists(target)) File.Copy(pal, target);
                }
            }
        }

        public static void Print(string message)
        {
            Program.Print(Color.Red, "ApplicationData", message);
        }
    }
}
