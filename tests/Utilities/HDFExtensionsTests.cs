/*
 * Tests HDFExtensions readers on a file written with PureHDF and opened with HDF.PInvoke. It
 * covers a 1-D array, a 2-D array flattened with its shape, string and integer root attributes,
 * and a missing dataset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GURU2.Utilities;
using HDF.PInvoke;
using PureHDF;
using Xunit;

namespace GURU2.Tests.Utilities
{
    public class HDFExtensionsTests
    {
        [Fact]
        public void ReadsArraysAndRootAttributesOfAnOpenFile()
        {
            // A unique temporary name keeps test runs from overwriting each other's files.
            string path = Path.Combine(Path.GetTempPath(), "guru2-hdf-" + Guid.NewGuid().ToString("N") + ".nc");
            new H5File
            {
                Attributes = new Dictionary<string, object> { ["instrument_name"] = "SR1", ["version"] = 3 },
                ["range"] = new float[] { 150f, 300f, 450f },
                ["names"] = new byte[,] { { 65, 66 }, { 67, 68 }, { 69, 70 } }
            }.Write(path);

            long id = H5F.open(path, H5F.ACC_RDONLY);
            try
            {
                // The dataset is stored as float but read as double.
                Assert.Equal(new double[] { 150, 300, 450 }, HDFExtensions.Read1DArray<double>(id, "range"));
                byte[] names = HDFExtensions.Read2DArray<byte>(id, "names", out int rows, out int cols);
                Assert.Equal(3, rows);
                Assert.Equal(2, cols);
                // The flattened array is row-major, so row 1, column 1 sits at index 1 × 2 + 1 =
                // 3, which holds 68.
                Assert.Equal((byte)68, names[1 * cols + 1]);
                // The string attribute comes back with a trailing NUL.
                Assert.Equal("SR1\0", HDFExtensions.ReadMetadata(id, "instrument_name"));
                Assert.Equal("3", HDFExtensions.ReadMetadataKeys(id)["version"][0]);
                Assert.ThrowsAny<Exception>(() => HDFExtensions.Read1DArray<int>(id, "missing"));
            }
            finally
            {
                // The file is closed before it is deleted, inside finally, so a failed assertion
                // still releases the handle.
                H5F.close(id);
                File.Delete(path);
            }
        }
    }
}
