using System;
using System.IO;
using System.Drawing;
using GURU2.Rendering;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Rendering
{
    // Tests that change ApplicationData.Folders and the palette registry run one at a time.
    [Collection("Shared settings")]
    public class ColorPaletteTests
    {
        // VerifyDefault and a palette with no colour rows end in System.Windows.MessageBox, which
        // cannot run here, so those paths are not tested.
        private static ColorPalette Load(string path)
        {
            ColorPaletteManager.Load(path);
            // The registry key is the name after the last backslash (the whole path here).
            return ColorPaletteManager.Palettes[path.Substring(path.LastIndexOf('\\') + 1)[..^4]];
        }

        [Fact]
        public void ShippedPaletteColoursTheProductsAssignedToIt()
        {
            // Start-up state: the legend labels are drawn with the label font.
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            string pal = Path.Combine(AppContext.BaseDirectory, "Palettes", "carbone42.pal");
            string cfg = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            string keep;
            bool had = ApplicationData.Folders.TryGetValue("Configuration", out keep);
            ApplicationData.Folders["Configuration"] = cfg;
            ColorPalette cp = Load(pal);
            try
            {
                File.WriteAllText(cfg + "Palettes.cfg", "PaletteName:" + cp.FileName + "\r\nPaletteComment:reflectivity\r\nPaletteAssignment:BR\r\n\r\n");
                ColorPaletteManager.ReadConfiguration();

                ColorPaletteInstance cpi = ColorPaletteManager.Get("BR");
                Assert.Same(cp, cpi.ColorPalette);
                Assert.Equal(("reflectivity", -30.0, 70.0, 4), (cpi.Comments, cpi.Min, cpi.Max, cpi.Labels.Count));
                // 5 dBZ is halfway from the 0 row (30 60 120) to the 10 row (0 150 200).
                Assert.Equal(Color.FromArgb(255, 15, 105, 160), cp.GetColor(5f));
                Assert.Equal(Color.FromArgb(255, 255, 255, 255), cp.GetColor(100f));
                Assert.Equal(Color.FromArgb(64, 0, 64), cp.GetColor(float.NaN));
            }
            finally
            {
                ColorPaletteManager.PaletteInstances.Clear();
                ColorPaletteManager.RemoveFromCache("BR");
                ColorPaletteManager.Palettes.Remove(cp.FileName);
                if (had) ApplicationData.Folders["Configuration"] = keep; else ApplicationData.Folders.Remove("Configuration");
                Directory.Delete(cfg, true);
            }
        }

        [Fact]
        public void PaletteRowsAreSortedScaledAndBlended()
        {
            string pal = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rows.pal");
            File.WriteAllText(pal, "Scale: 2\nOffset:\t1 ; comment\nRF: 10 20 30\n\nColor4: 20 0 0 255 128 0 0 255 255\nColor: 0 0 0 0\nSolidColor: 10 255 0 0\n");
            ColorPalette cp = Load(pal);
            try
            {
                // (value + 1) x 2: 1.5 falls halfway up the black-to-red gradient, 4 on the solid red band.
                Assert.Equal(Color.FromArgb(255, 127, 0, 0), cp.GetColor(1.5f));
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), cp.GetColor(4f));
                Assert.Equal(Color.FromArgb(128, 0, 0, 255), cp.GetColor(100f));
                Assert.Equal(Color.FromArgb(255, 0, 0, 0), cp.GetColor(-100f));
                Assert.Equal(Color.FromArgb(10, 20, 30), cp.GetColor(float.NaN));
            }
            finally
            {
                ColorPaletteManager.Palettes.Remove(cp.FileName);
                Directory.Delete(Path.GetDirectoryName(pal), true);
            }
        }

        [Fact]
        public void FileLabelsArePlacedLikeTheColours()
        {
            Renderer.OpenSans ??= new VectorFont(Path.Combine(AppContext.BaseDirectory, "Resources", "OpenSans.bin"));
            string pal = Path.Combine(Directory.CreateTempSubdirectory().FullName, "labels.pal");
            File.WriteAllText(pal, "Scale: 2\nOffset: 10\nColor: 0 0 0 0\nColor: 100 255 255 255\nLabel: -20 \"low\"\nLabel: 20 \"mid\"\nLabel: 45 \"high\"\n");
            ColorPalette cp = Load(pal);
            try
            {
                // (value + 10) x 2 on the 0..100 bar: -20 falls below it and is skipped, 20 lands
                // at 60, and 45 at 110 lies above it.
                Assert.Single(cp.GetInstance().Labels);
            }
            finally
            {
                ColorPaletteManager.Palettes.Remove(cp.FileName);
                Directory.Delete(Path.GetDirectoryName(pal), true);
            }
        }

        [Fact]
        public void MissingOrMisnamedPaletteFilesThrow()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pal");
            FileNotFoundException e = Assert.Throws<FileNotFoundException>(() => ColorPaletteManager.Load(missing));
            Assert.Equal(missing, e.FileName);
            Assert.Throws<ArgumentOutOfRangeException>(() => ColorPaletteManager.Load(Path.Combine(Path.GetTempPath(), "palette.txt")));
        }
    }
}
