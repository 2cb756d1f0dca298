/*
 * Posts a form result to an Azure Service Bus queue over its REST interface. Settings come from
 * the options monitor's current value on every access, so the latest bound environment, token and
 * URI template are used for each request. Each send builds the queue URI, signs it for the auth
 * header, sets the message id from the result id and serializes the fields as JSON.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using EVRAVIA.Umbraco.WorkflowTypes.Settings;

namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    internal class AzureServiceBusWriter : IMsgQueueWriter
    {
        internal const string HttpClientName = "EVRAVIA.Umbraco.WorkflowTypes.SendToResponsysWorkflowType, EVRAVIA.Umbraco.WorkflowTypes";

        private const string AuthPolicy = "UmbracoForms";
        private const string UriTemplate = "https://evravia-notifications-{0}.servicebus.windows.net/formprocessing";

        private static readonly string[] Environments = new[] { "dev", "uat", "prd" };

        private readonly IOptionsMonitor<AzureServiceBusOptions> _options;
        private readonly HttpClient Http;
        private readonly IMsgQueueAuthProvider AuthProvider;

        private AzureServiceBusOptions Options => _options.CurrentValue;

        public AzureServiceBusWriter(IHttpClientFactory httpFactory, IOptionsMonitor<AzureServiceBusOptions> options, IMsgQueueAuthProvider authProvider)
        {
            Http = httpFactory.CreateClient(HttpClientName);
            _options = options;
            AuthProvider = authProvider;
        }

        public bool AreOptionsValid()
        {
            // Environment matches case-insensitively through ToLower, so "UAT" passes while "test"
            // or an unset value fails; the token must also be non-empty.
            var validEnv = Array.Exists(Environments, val => val == Options?.Environment?.ToLower());
            return validEnv && !string.IsNullOrEmpty(Options?.Token);
        }

        /// <summary>
        /// Blocks on the client's asynchronous send, so that the retry policy applies, and returns
        /// false on any non-success status; transport exceptions propagate to the caller.
        /// </summary>
        public bool SendRequest(Guid resultId, dynamic formFields)
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, GetQueueUri() + "/messages");
            AppendAuthHeader(msg.Headers);
            AppendBrokerPropertiesHeader(msg.Headers, resultId);
            AppendContent(msg, formFields);

            using var res = Http.SendAsync(msg).GetAwaiter().GetResult();

            return res.IsSuccessStatusCode;
        }

        /// <summary>
        /// A configured template wins over the built-in one and {0} takes the environment, falling
        /// back to dev when unset; the signature covers this base URI, without the /messages suffix
        /// the request posts to.
        /// </summary>
        private string GetQueueUri() => string.Format(Options?.UriTemplate ?? UriTemplate, Options?.Environment ?? "dev");

        private void AppendAuthHeader(HttpRequestHeaders headers)
        {
            var (scheme, token) = AuthProvider.CalculateSasToken(Options!.Token!, GetQueueUri(), AuthPolicy);
            headers.Authorization = new AuthenticationHeaderValue(scheme, token);
        }

        /// <summary>
        /// Doubled braces escape the interpolation, so the header is a JSON object whose MessageId
        /// is the result id in GUID format.
        /// </summary>
        private void AppendBrokerPropertiesHeader(HttpRequestHeaders headers, Guid resultId) => headers.Add("BrokerProperties", $"{{\"MessageId\":\"{resultId}\"}}");

        private void AppendContent(HttpRequestMessage msg, dynamic formFields)
        {
            msg.Content = JsonContent.Create(formFields);
        }
    }
}
