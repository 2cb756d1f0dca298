/*
 * Builds Shared Access Signature tokens for the queue's REST calls: the URL-encoded resource URI
 * and an expiry in Unix seconds are joined by a newline, signed with HMAC-SHA256 keyed by the
 * token's UTF-8 bytes, and the Base64 signature is URL-encoded into the header value. The clock is
 * injected, so the expiry follows whatever time the delegate returns.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    internal class AzureServiceBusSasGenerator : IMsgQueueAuthProvider
    {
        // add a couple of minutes to allow for time synchronisation issues
        private const int TokenExpiryMinutes = 2;

        private readonly Func<DateTimeOffset> GetUtcNow;

        public AzureServiceBusSasGenerator(Func<DateTimeOffset> getUtcNow) => GetUtcNow = getUtcNow;

        public (string scheme, string token) CalculateSasToken(string token, string resourceUri, string policy)
        {
            // Time since Unix epoch in seconds
            var expiry = GetExpiry();

            // Construct string to sign and hash it
            var encodedUri = HttpUtility.UrlEncode(resourceUri);
            var encodedSig = HttpUtility.UrlEncode(Sign(token, encodedUri, expiry.ToString()));

            // Construct final token and return it
            var createdToken = $"sr={encodedUri}&sig={encodedSig}&se={expiry}&skn={policy}";
            return ("SharedAccessSignature", createdToken);
        }

        private long GetExpiry()
        {
            // Example: a clock at Unix time 1,000 gives an expiry of 1,120, so each token is valid
            // for two minutes from creation.
            var tokenLive = GetUtcNow().AddMinutes(TokenExpiryMinutes);
            return tokenLive.ToUnixTimeSeconds();
        }

        private static string Sign(string token, params string[] args)
        {
            var sharedAccessKey = Encoding.UTF8.GetBytes(token);
            using var hmac = new HMACSHA256(sharedAccessKey);
            var stringToSign = Encoding.UTF8.GetBytes(string.Join("\n", args));
            var bytes = hmac.ComputeHash(stringToSign);
            return Convert.ToBase64String(bytes);
        }
    }
}
