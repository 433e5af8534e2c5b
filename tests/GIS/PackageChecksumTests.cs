using System.IO;
using System.IO.Compression;
using Xunit;

namespace GURU2.Tests.GIS
{
    public class PackageChecksumTests
    {
        private static MemoryStream Package(string metadata, bool sign)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
            {
                using (StreamWriter sw = new StreamWriter(zip.CreateEntry("metadata.txt").Open()))
                    sw.Write(metadata);
                using (StreamWriter sw = new StreamWriter(zip.CreateEntry("roads.shp").Open()))
                    sw.Write("shapes");
                if (sign)
                    GURUPK.GenerateMD5(zip);
            }
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void SignedPackageValidates()
        {
            using (ZipArchive zip = new ZipArchive(Package("NAME roads", true), ZipArchiveMode.Read))
                Assert.True(GURUPK.ValidateMD5(zip));
        }

        [Fact]
        public void AlteredOrUnsignedPackageFailsValidation()
        {
            MemoryStream ms = Package("NAME roads", true);
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
            {
                zip.GetEntry("metadata.txt").Delete();
                using (StreamWriter sw = new StreamWriter(zip.CreateEntry("metadata.txt").Open()))
                    sw.Write("NAME rivers");
            }
            ms.Position = 0;
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
                Assert.False(GURUPK.ValidateMD5(zip));

            using (ZipArchive zip = new ZipArchive(Package("NAME roads", false), ZipArchiveMode.Read))
                Assert.False(GURUPK.ValidateMD5(zip));
        }
    }
}
