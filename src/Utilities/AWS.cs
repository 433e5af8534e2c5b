using System;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;

namespace GURU2.Utilities
{
    /// <summary>
    ///     AWS Credential Assumption
    ///
    ///     goal:
    ///     Amazon Temporary credentails are used via a getSessionToken call on the STS client.
    ///
    ///     This avoids the need for hard-coded user-defined permanent AWS credentails.
    ///
    ///     The credentials last 2h.
    /// </summary>
    public static class AWS
    {
        /// <summary>
        /// Asynchronous helper function to fetch temporary S3 credentails and pass to an object.
        /// </summary>
        /// <returns></returns>

        public static async Task<SessionAWSCredentials> GetTemporaryCredentialsAsync()
        {
            // The client finds its own credentials through the SDK's default lookup. The session
            // token is derived from those.
            using (var stsClient = new AmazonSecurityTokenServiceClient())
            {
                var request = new GetSessionTokenRequest
                {
                    DurationSeconds = 7200
                };

                var response = await stsClient.GetSessionTokenAsync(request);
                var credentials = response.Credentials;

                // The session token must travel with the key pair; the keys alone are not
                // accepted.
                return new SessionAWSCredentials(credentials.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken);
            }
        }
    }
}
