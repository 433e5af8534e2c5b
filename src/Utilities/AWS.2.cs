/*
 * Asks AWS STS for short-lived session credentials through a client built with the SDK's default
 * credential and region lookup, and returns them wrapped for use by other AWS clients.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Microsoft.VisualBasic;
using System;
using System.Threading.Tasks;
using System.Web;
using ICSharpCode.SharpZipLib.GZip;
using Microsoft.Research.Science.Data.NetCDF4;
using System.IO.Compression;
using static ICSharpCode.SharpZipLib.Zip.ZipEntryFactory;
using Cudafy;
using System.Runtime.Remoting.Messaging;
using Microsoft.Research.Science.Data.Formatters;
using GURU2.Data;
using System.Runtime.Remoting.Contexts;
using Cudafy.Host;
using Amazon.S3;
using Amazon.S3.Model;

namespace GURU2.Utilities
{
    public static class AWS
    {
        public static async Task<SessionAWSCredentials> GetTemporaryCredentialsAsync()
        {
            // The using block disposes the STS client only after the awaited request has finished.
            using (var stsClient = new AmazonSecurityTokenServiceClient())
            {
                // 7200 seconds requests credentials that stay valid for two hours.
                var getSessionTokenRequest = new GetSessionTokenRequest
                {
                    DurationSeconds = 7200 // seconds
                };

                GetSessionTokenResponse sessionTokenResponse =
                    await stsClient.GetSessionTokenAsync(getSessionTokenRequest);

                Credentials credentials = sessionTokenResponse.Credentials;

                // The key ID, the secret and the session token must be kept together; the key pair
                // alone is rejected without its token.
                var sessionCredentials =
                    new SessionAWSCredentials(credentials.AccessKeyId,
                                              credentials.SecretAccessKey,
                                              credentials.SessionToken);
                return sessionCredentials;
            }
        }    }
}
