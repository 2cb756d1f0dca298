// Stand-in for the Azure Service Bus queue's REST send, which no machine here reaches: it listens
// on the address given with --urls, takes POST <queue>/messages only with a SharedAccessSignature
// made with the configured KeyName and Key, and prints each message that it accepts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace ServiceBus
{
    public static class Program
    {
        private const string Scheme = "SharedAccessSignature ";

        public static void Main(string[] args)
        {
            var app = WebApplication.Create(args);
            var keyName = app.Configuration["KeyName"];
            var key = app.Configuration["Key"];

            _ = app.MapPost("/{queue}/messages", async (HttpRequest request, string queue) =>
            {
                var queueUri = $"{request.Scheme}://{request.Host}/{queue}";
                if (!IsSignatureValid(request.Headers.Authorization.ToString(), queueUri, keyName, key))
                {
                    Console.WriteLine($"Refused a message to {queueUri}: the signature is missing, wrong or expired");
                    return Results.Unauthorized();
                }

                using var reader = new StreamReader(request.Body);
                var body = await reader.ReadToEndAsync();
                Console.WriteLine($"Accepted a message to {queueUri}, BrokerProperties {request.Headers["BrokerProperties"]}: {body}");
                return Results.StatusCode(StatusCodes.Status201Created);
            });

            app.Run();
        }

        /// <summary>
        /// sr must be the queue's URI, skn the key name, se not past, and sig the Base64
        /// HMAC-SHA256 under the key of the encoded sr, a newline and se.
        /// </summary>
        private static bool IsSignatureValid(string authorization, string queueUri, string? keyName, string? key)
        {
            if (!authorization.StartsWith(Scheme, StringComparison.Ordinal) || string.IsNullOrEmpty(key))
            {
                return false;
            }

            var parts = new Dictionary<string, string>();
            foreach (var part in authorization.Substring(Scheme.Length).Split('&'))
            {
                var pair = part.Split('=', 2);
                parts[pair[0]] = pair.Length == 2 ? pair[1] : string.Empty;
            }

            if (!parts.TryGetValue("sr", out var sr) || !parts.TryGetValue("sig", out var sig) ||
                !parts.TryGetValue("se", out var se) || !parts.TryGetValue("skn", out var skn) ||
                !long.TryParse(se, out var expiry))
            {
                return false;
            }

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(sr + "\n" + se)));

            return string.Equals(WebUtility.UrlDecode(sr), queueUri, StringComparison.OrdinalIgnoreCase) &&
                   skn == keyName &&
                   expiry >= DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
                   WebUtility.UrlDecode(sig) == expected;
        }
    }
}
