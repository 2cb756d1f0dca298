/*
 * Runs the plug-in's workflow through the container that Program.BuildContainer composes.
 * QueueHandler serves as the named HttpClient's primary handler, so no request leaves the process.
 * Compose can post-configure the queue's key and URI template, and GetWorkflow fills in valid
 * settings that a test may then break. CreateRecord builds a submission whose field ids match
 * GetWorkflow's field map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using EVRAVIA.Umbraco.WorkflowTypes.Example;
using EVRAVIA.Umbraco.WorkflowTypes.Services;
using EVRAVIA.Umbraco.WorkflowTypes.Settings;
using EVRAVIA.Umbraco.WorkflowTypes.Workflow;
using Umbraco.Forms.Core.Configuration;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Persistence.Dtos;
using Umbraco.Forms.Core.Providers;
using Xunit;
using Record = Umbraco.Forms.Core.Persistence.Dtos.Record;

namespace EVRAVIA.Umbraco.WorkflowTypes.Tests
{
    /// <summary>
    /// The jobs of the plug-in, through the container that Startup composes; the queue's requests
    /// are answered by the named client's primary handler.
    /// </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// The signing code and the test's own HMAC check must share this key for the recomputed
        /// signature to match.
        /// </summary>
        private const string Key = "test-key";
        private static readonly Guid ConsentId = Guid.NewGuid();
        private static readonly Guid FirstNameId = Guid.NewGuid();
        private static readonly Guid EmailId = Guid.NewGuid();

        /// <summary>
        /// xUnit creates a new class instance for each test, so queued statuses and recorded
        /// requests never carry over between tests.
        /// </summary>
        private readonly QueueHandler Queue = new QueueHandler();

        [Fact]
        public void Compose_RegistersWorkflowWithDefaultSettings()
        {
            using var provider = Compose();

            var workflow = Assert.Single(provider.GetRequiredService<WorkflowCollection>());
            Assert.Equal("Send form to Responsys", workflow.Name);
            var defaults = provider.GetRequiredService<IOptions<FormDesignSettings>>().Value
                .SettingsCustomization.WorkflowTypes[workflow.Id.ToString()];
            Assert.Equal("WebForm", defaults["FormTypeCode"].DefaultValue);
            // The default map is checked by substring: it must contain a consent entry with no
            // field id.
            Assert.Contains("{\"alias\":\"consent\"}", defaults["FieldMap"].DefaultValue);
        }

        [Fact]
        public void ValidateSettings_GivesEachRulesOwnMessage()
        {
            using var provider = Compose();
            // Baseline: GetWorkflow's values pass while the queue is configured, so every message
            // below comes from the changes that follow.
            Assert.Empty(GetWorkflow(provider).ValidateSettings());

            // the shipped settings file leaves the queue's key empty
            using var unconfigured = Compose(configureQueue: false);
            var workflow = GetWorkflow(unconfigured);
            // Only consent is mapped, so firstName and email are each reported as missing.
            workflow.FieldMap = "[{\"alias\":\"consent\"}]";
            workflow.FormTypeCode = "";
            workflow.Brand = "XX";
            // null! sets a null value despite the non-nullable type, to check that null is
            // reported like an empty setting.
            workflow.Country = null!;

            // Assert.Equal on sequences compares order as well, so the messages must come in
            // exactly this order.
            Assert.Equal(new[]
            {
                "'Field map' is missing required field alias 'consent'",
                "'Field map' is missing required field alias 'firstName'",
                "'Field map' is missing required field alias 'email'",
                "'Form type code' has not been set",
                "'Brand' has not been set",
                "'Country' has not been set",
                "Environment settings are not correctly configured. Contact your administrator.",
            }, workflow.ValidateSettings().Select(e => e.Message));
        }

        [Fact]
        public async Task ExecuteAsync_WithConsent_SendsSignedMessage()
        {
            using var provider = Compose();
            var record = CreateRecord(true);

            Assert.Equal(WorkflowExecutionStatus.Completed, await GetWorkflow(provider).ExecuteAsync(new WorkflowExecutionContext(record)));

            var (request, body) = Assert.Single(Queue.Requests);
            // The template's {0} becomes "dev", and "/messages" follows the queue's URI.
            Assert.Equal("http://queue.test/dev/formprocessing/messages", request.RequestUri!.ToString());
            // The record's UniqueId travels as MessageId in the BrokerProperties header.
            Assert.Equal($"{{\"MessageId\":\"{record.UniqueId}\"}}", request.Headers.GetValues("BrokerProperties").Single());

            Assert.Equal("SharedAccessSignature", request.Headers.Authorization!.Scheme);
            // Each part is split only at its first '=', because Base64 and URL-encoded values may
            // contain further '=' characters.
            var sas = request.Headers.Authorization.Parameter!.Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal("http://queue.test/dev/formprocessing", WebUtility.UrlDecode(sas["sr"]));
            Assert.Equal("UmbracoForms", sas["skn"]);
            // The expiry lies about 120 seconds ahead. The lower bound of 110 allows for the time
            // taken between signing and this check.
            Assert.InRange(long.Parse(sas["se"]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 110, 120);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Key));
            // Recomputes the signature over the still-encoded sr, a newline and se. The received
            // sig is URL-decoded before the comparison.
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(sas["sr"] + "\n" + sas["se"])));
            Assert.Equal(signature, WebUtility.UrlDecode(sas["sig"]));

            var json = JObject.Parse(body);
            Assert.Equal("WebForm", (string?)json["formType"]);
            Assert.Equal("KP", (string?)json["brand"]);
            // consent comes from a bool record value and must reach the body as a JSON boolean.
            Assert.True((bool)json["consent"]!);
            Assert.Equal("Ada", (string?)json["firstName"]);
            Assert.Equal("ada@example.com", (string?)json["email"]);
        }

        [Fact]
        public async Task ExecuteAsync_SendsNothingWithoutConsent_AndFailsOnARefusedSend()
        {
            using var provider = Compose();
            var workflow = GetWorkflow(provider);
            // The queued 401 goes to the first request that arrives. The no-consent run sends
            // nothing, so the consent run receives it.
            Queue.Statuses.Enqueue(HttpStatusCode.Unauthorized);

            Assert.Equal(WorkflowExecutionStatus.Completed, await workflow.ExecuteAsync(new WorkflowExecutionContext(CreateRecord(false))));
            Assert.Empty(Queue.Requests);

            Assert.Equal(WorkflowExecutionStatus.Failed, await workflow.ExecuteAsync(new WorkflowExecutionContext(CreateRecord(true))));
            // A single request shows that the 401 was not retried.
            Assert.Single(Queue.Requests);
        }

        [Fact]
        public void SendRequest_RetriesTransientFailure()
        {
            using var provider = Compose();
            // One 503 and then the default 201: two requests and a true result show that the
            // writer retried once.
            Queue.Statuses.Enqueue(HttpStatusCode.ServiceUnavailable);

            Assert.True(provider.GetRequiredService<IMsgQueueWriter>().SendRequest(Guid.NewGuid(), new { email = "ada@example.com" }));
            Assert.Equal(2, Queue.Requests.Count);
        }

        private ServiceProvider Compose(bool configureQueue = true)
        {
            var services = new ServiceCollection();
            if (configureQueue)
            {
                // PostConfigure runs after every Configure, so these values replace those from the
                // settings file.
                _ = services.PostConfigure<AzureServiceBusOptions>(o =>
                {
                    o.Token = Key;
                    o.UriTemplate = "http://queue.test/{0}/formprocessing";
                });
            }

            // Routes the requests of the client named HttpClientName to Queue instead of the
            // network.
            _ = services.AddHttpClient(AzureServiceBusWriter.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => Queue);
            return Program.BuildContainer(services);
        }

        private static SendToResponsysWorkflowType GetWorkflow(IServiceProvider provider)
        {
            var workflow = provider.GetRequiredService<WorkflowCollection>().OfType<SendToResponsysWorkflowType>().Single();
            workflow.FormTypeCode = "WebForm";
            workflow.Brand = "KP";
            workflow.Country = "AU";
            // The field ids match CreateRecord's, so each alias reads its own record field.
            workflow.FieldMap = $"[{{\"alias\":\"consent\",\"value\":\"{ConsentId}\"}},{{\"alias\":\"firstName\",\"value\":\"{FirstNameId}\"}},{{\"alias\":\"email\",\"value\":\"{EmailId}\"}}]";
            return workflow;
        }

        private static Record CreateRecord(bool consent)
        {
            var record = new Record { UniqueId = Guid.NewGuid() };
            // consent is stored as a bool, while the other two values are strings.
            foreach (var (id, value) in new (Guid, object)[] { (ConsentId, consent), (FirstNameId, "Ada"), (EmailId, "ada@example.com") })
            {
                var field = new RecordField();
                field.Values.Add(value);
                record.RecordFields.Add(id, field);
            }

            return record;
        }

        /// <summary>
        /// Answers each request with the next queued status, then 201, and keeps what was sent.
        /// </summary>
        private sealed class QueueHandler : HttpMessageHandler
        {
            /// <summary>
            /// Each request takes one status from the front; once the queue is empty, responses are
            /// 201 Created.
            /// </summary>
            public Queue<HttpStatusCode> Statuses { get; } = new Queue<HttpStatusCode>();

            public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new List<(HttpRequestMessage, string)>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Records the body text together with the request, so tests can inspect both after
                // the call returns.
                Requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
                return new HttpResponseMessage(Statuses.TryDequeue(out var status) ? status : HttpStatusCode.Created);
            }
        }
    }
}
