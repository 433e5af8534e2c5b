using System;
using System.IO;
using System.Reflection;
using Amazon.S3;

namespace GURU2.Utilities
{
    /// <summary>
    /// Outside hosts of the live feeds. Each keeps the address the code names unless Hosts.cfg
    /// (Configuration folder) has a "Name: value" line for it, e.g. "IAState: http://127.0.0.1:8080/".
    /// </summary>
    public static class Hosts
    {
        public static string NMEA = "10.3.3.132:3829";
        public static string FARM = "http://radar-data.example/";
        public static string IAState = "https://mesonet.agron.iastate.edu/";
        public static string IAStateNEXRAD = "http://mesonet-nexrad.agron.iastate.edu/";
        public static string Winsond = "http://soundings-feed.example/";
        public static string InReach = "http://catalog.eol.ucar.edu/";
        public static string MRMS = "https://mrms.ncep.noaa.gov/";
        /// <summary>Object URL prefix; {0} is the bucket.</summary>
        public static string S3 = "https://{0}.s3.amazonaws.com/";

        public static void Load(string file)
        {
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                FieldInfo field = typeof(Hosts).GetField(line.Substring(0, colon).Trim());
                if (field != null)
                    field.SetValue(null, line.Substring(colon + 1).Trim());
            }
        }

        /// <summary>
        /// An anonymous S3 client: AWS us-east-1, or the path-style endpoint that S3 names when it
        /// is not an amazonaws.com address.
        /// </summary>
        public static AmazonS3Client S3Client()
        {
            if (S3.Contains(".amazonaws.com"))
                return new AmazonS3Client(new Amazon.Runtime.AnonymousAWSCredentials(), Amazon.RegionEndpoint.USEast1);
            return new AmazonS3Client(new Amazon.Runtime.AnonymousAWSCredentials(), new AmazonS3Config { ServiceURL = S3.Replace("{0}/", ""), ForcePathStyle = true });
        }
    }
}
