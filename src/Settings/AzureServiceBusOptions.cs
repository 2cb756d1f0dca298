using System;

namespace EVRAVIA.Umbraco.WorkflowTypes.Settings
{
    // AppSettings for Azure Service Bus access
    internal class AzureServiceBusOptions
    {
        public const string SectionName = "EVRAVIA.Umbraco.WorkflowTypes:AzureServiceBus";

        /// <summary>
        /// Matched case-insensitively against "dev", "uat" and "prd"; any other value makes the
        /// writer report its options as invalid.
        /// </summary>
        public string? Environment { get; set; }

        public string? Token { get; set; }

        /// <summary>
        /// The queue's address, with {0} for the environment; unset, the writer's own is used.
        /// </summary>
        public string? UriTemplate { get; set; }
    }
}
