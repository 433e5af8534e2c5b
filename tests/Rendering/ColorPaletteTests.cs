using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Runtime.CompilerServices;
using GURU2.Rendering;
using Xunit;

namespace GURU2.Tests.Rendering
{
    public class ColorPaletteTests
    {
        // ColorPalette.Load names System.Windows.MessageBox, so no constructor runs on Linux; the
        // palette is given the rows Load leaves for
        // "Color4: 20 0 0 255 128 0 0 255 255", "Color: 0 0 0 0" and "SolidColor: 10 255 0 0".
        private static ColorPalette Palette()
        {
            ColorPalette cp = (ColorPalette)RuntimeHelpers.GetUninitializedObject(typeof(ColorPalette));
            cp.Values = new List<float[]>
            {
                new float[] { 0, 0, 0, 0, 255, 255, 0, 0, 255 },
                new float[] { 10, 255, 0, 0, 255, 255, 0, 0, 255 },
                new float[] { 20, 0, 0, 255, 128, 0, 0, 255, 255 },
            };
            cp.Scaler = 2; cp.Offset = 1; cp.UserScaler = 1; cp.OpacityFactor = 1;
            cp.RF = Color.FromArgb(10, 20, 30);
            return cp;
        }

        [Fact]
        public void PaletteIsAppliedToValues()
        {
            ColorPalette cp = Palette();
            // (value + 1) x 2: 1.5 falls halfway up the black-to-red gradient, 4 on the solid red band.
            Assert.Equal(Color.FromArgb(255, 127, 0, 0), cp.GetColor(1.5f));
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), cp.GetColor(4f));
            Assert.Equal(Color.FromArgb(128, 0, 0, 255), cp.GetColor(100f));
            Assert.Equal(Color.FromArgb(255, 0, 0, 0), cp.GetColor(-100f));
            Assert.Equal(Color.FromArgb(10, 20, 30), cp.GetColor(float.NaN));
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
