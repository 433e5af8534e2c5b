/*
 * Checks that LayoutManager writes saved layouts as a gzip stream of RenderSurfaceLayout records
 * that the reader constructors parse back, and that saving into a missing folder throws. The
 * internal manager is reached by reflection. The helper swaps the Configuration folder, fills the
 * static SavedLayouts list, invokes SaveLayouts and restores the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using GURU2.Rendering;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Rendering
{
    // Tests that change ApplicationData.Folders run one at a time.
    [Collection("Shared settings")]
    public class LayoutManagerTests
    {
        // LayoutManager is internal. Its reader, Initialize, first sets up the grid's highlight
        // rectangle with WPF calls that cannot run here, so the file is read back as it reads it.
        private static readonly Type Manager = typeof(RenderSurfaceLayout).Assembly.GetType("GURU2.Rendering.LayoutManager");

        /// <summary>
        /// The four ints are written in the order col, row, colspan, rowspan, which the assertion
        /// on the quad layout reads back.
        /// </summary>
        private static PlacedRenderSurface Cell(int col, int row, int colspan, int rowspan)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(col); bw.Write(row); bw.Write(colspan); bw.Write(rowspan);
            ms.Position = 0;
            return new PlacedRenderSurface(new BinaryReader(ms));
        }

        private static void SaveLayouts(string folder, List<RenderSurfaceLayout> layouts)
        {
            string keep;
            bool had = ApplicationData.Folders.TryGetValue("Configuration", out keep);
            ApplicationData.Folders["Configuration"] = folder;
            Manager.GetField("SavedLayouts").SetValue(null, layouts);
            try
            {
                Manager.GetMethod("SaveLayouts").Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps thrown exceptions, so the inner one is rethrown for
                // Assert.Throws to see its real type.
                throw e.InnerException;
            }
            finally
            {
                // Restores the earlier Configuration folder, or removes the key when there was
                // none, so other tests see the setting unchanged.
                if (had) ApplicationData.Folders["Configuration"] = keep; else ApplicationData.Folders.Remove("Configuration");
            }
        }

        [Fact]
        public void SavedLayoutsAreReadBackAsInitializeReadsThem()
        {
            // The trailing separator matters because the file path is built by appending
            // Layouts.cfg.
            string cfg = Path.Combine(Path.GetTempPath(), "guru2-lay-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(cfg);
            try
            {
                SaveLayouts(cfg, new List<RenderSurfaceLayout>
                {
                    new RenderSurfaceLayout("Single", new List<PlacedRenderSurface> { Cell(0, 0, 12, 12) }),
                    new RenderSurfaceLayout("Quad °", new List<PlacedRenderSurface> { Cell(0, 0, 6, 6), Cell(6, 0, 6, 6), Cell(0, 6, 6, 6), Cell(6, 6, 6, 6) }),
                });

                MemoryStream ms = new MemoryStream();
                new GZipStream(File.OpenRead(cfg + "Layouts.cfg"), CompressionMode.Decompress).CopyTo(ms);
                ms.Position = 0;
                BinaryReader br = new BinaryReader(ms);
                RenderSurfaceLayout single = new RenderSurfaceLayout(br), quad = new RenderSurfaceLayout(br);
                // The stream must end right after the two layouts, so the file holds nothing but
                // the records in order.
                Assert.Equal(ms.Length, ms.Position);
                Assert.Equal(("Single", 1), (single.Name, single.Surfaces.Count));
                Assert.Equal(("Quad °", 4), (quad.Name, quad.Surfaces.Count));
                Assert.Equal(new[] { 6, 6, 6, 6 }, new[] { quad.Surfaces[3].col, quad.Surfaces[3].row, quad.Surfaces[3].colspan, quad.Surfaces[3].rowspan });
            }
            finally
            {
                Directory.Delete(cfg, true);
            }
        }

        [Fact]
        public void SavingIntoAMissingFolderThrows()
        {
            string cfg = Path.Combine(Path.GetTempPath(), "guru2-none-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            // SaveLayouts does not create the folder, so even an empty list fails on the missing
            // directory.
            Assert.Throws<DirectoryNotFoundException>(() => SaveLayouts(cfg, new List<RenderSurfaceLayout>()));
        }
    }
}
