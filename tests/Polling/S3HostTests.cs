/*
 * Points the shared S3 host setting at a local HttpListener that answers one bucket listing and
 * one object download. It checks that Hosts.S3Client lists the GOES key from it and that
 * GOESFileInfo builds a URL on the same server. The setting is saved first and restored in
 * finally.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Amazon.S3.Model;
using GURU2.Polling;
using GURU2.Utilities;
using Xunit;

namespace GURU2.Tests.Polling
{
    [Collection("Shared settings")]
    public class S3HostTests
    {
        const string Key = "ABI-L2-CMIPC/2026/135/12/OR_ABI-L2-CMIPC-M6C13_G19_s20261351201170_e20261351203543_c20261351204012.nc";

        /// <summary>
        /// Binds port 0 so the system picks a free port, then releases it, because HttpListener
        /// needs the number up front in its prefix.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task GOESListingAndObjectComeFromALoopbackS3Endpoint()
        {
            string saved = Hosts.S3;
            int port = FreePort();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Task serve = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext c = await server.GetContextAsync();
                    // Paths ending in .nc get the object body. Everything else gets a
                    // ListObjectsV2 reply that echoes the requested prefix and lists the one key,
                    // sized 9 to match that body.
                    string body = c.Request.Url.AbsolutePath.EndsWith(".nc") ? "CDF-bytes"
                        : "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ListBucketResult xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Name>noaa-goes19</Name><Prefix>" + c.Request.QueryString["prefix"] + "</Prefix><KeyCount>1</KeyCount><MaxKeys>1000</MaxKeys><IsTruncated>false</IsTruncated><Contents><Key>" + Key + "</Key><Size>9</Size></Contents></ListBucketResult>";
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    c.Response.ContentType = "application/xml";
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
            });
            try
            {
                Hosts.S3 = "http://127.0.0.1:" + port + "/{0}/";
                ListObjectsV2Response listing = await Hosts.S3Client().ListObjectsV2Async(new ListObjectsV2Request { BucketName = "noaa-goes19", Prefix = "ABI-L2-CMIPC/2026/135/12/", Delimiter = "/" });
                S3Object found = Assert.Single(listing.S3Objects);

                GOESFileInfo info = new GOESFileInfo("noaa-goes19", found.Key, "C", (int)found.Size);
                // The test expects band 13 to be parsed from the key.
                Assert.Equal(13, info.Band);
                using HttpClient http = new HttpClient();
                Assert.Equal("CDF-bytes", await http.GetStringAsync(info.URL));
                // Awaiting the server task confirms exactly the two expected requests were served.
                await serve;
            }
            finally
            {
                Hosts.S3 = saved;
                server.Close();
            }
        }
    }
}
