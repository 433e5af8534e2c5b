using System;
using GURU2.Data.Data_Sources.Grid;
using Xunit;

namespace GURU2.Tests.Data
{
    public class SwathASCIITests
    {
        const string Header = "ut 1700000000\nxg -97.5\nyg 35.25\nzg 400\nx0 -1000\ny0 -500\ndx 250\ndy 250\nsn DOW7\npr DBZ\nun dBZ\n";

        [Fact]
        public void ReadsHeaderAndFlipsRowsToBottomUp()
        {
            SwathASCII s = SwathASCII.fromText(Header + "nx 3\nny 2\n1 2 3\n4 5 -6.5\n");
            Assert.Equal(3, s.nX);
            Assert.Equal(2, s.nY);
            Assert.Equal(-97.5, s.OriginLongitude);
            Assert.Equal(35.25, s.OriginLatitude);
            Assert.Equal(250.0, s.dX);
            Assert.Equal("DOW7", s.Sensor);
            Assert.Equal("DBZ", s.Product);
            // The first text row is the top of the grid.
            Assert.Equal(3f, s.Data[2, 1]);
            Assert.Equal(-6.5f, s.Data[2, 0]);
        }

        [Fact]
        public void RejectsMissingSizeAndShortData()
        {
            Assert.Equal("Swath size not defined!", Assert.Throws<Exception>(() => SwathASCII.fromText(Header + "1 2 3\n")).Message);
            Assert.Equal("Data does not match the swath size!", Assert.Throws<Exception>(() => SwathASCII.fromText(Header + "nx 3\nny 2\n1 2 3\n")).Message);
        }
    }
}
