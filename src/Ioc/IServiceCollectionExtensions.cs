/*
 * Wires the workflow into dependency injection: RegisterServices binds the two settings sections
 * and registers the field map reader, the SAS token generator and the queue writer, while
 * RegisterHttpClients sets up the named client the writer resolves by name. The writer is a
 * singleton that creates its client once in its constructor, so both methods must have run before
 * it is first resolved.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Contrib.WaitAndRetry;
using EVRAVIA.Umbraco.WorkflowTypes.Services;
using EVRAVIA.Umbraco.WorkflowTypes.Settings;

namespace EVRAVIA.Umbraco.WorkflowTypes.Ioc
{
    internal static class IServiceCollectionExtensions
    {
        internal static IServiceCollection RegisterServices(this IServiceCollection services, IConfiguration config)
        {
            // bind configuration options
            _ = services
                .AddOptionsAndBind<AzureServiceBusOptions>(() => config.GetSection(AzureServiceBusOptions.SectionName))
                .AddOptionsAndBind<DefaultFieldMaps>(() => config.GetSection(DefaultFieldMaps.SectionName));

            // register our services
            _ = services
                .AddTransient<IFieldMapReader, FieldMapReader>()
                .AddSingleton<IMsgQueueAuthProvider>((ioc) => new AzureServiceBusSasGenerator(() => DateTimeOffset.UtcNow))
                .AddSingleton<IMsgQueueWriter, AzureServiceBusWriter>();

            return services;
        }

        internal static IServiceCollection AddOptionsAndBind<TOptions>(this IServiceCollection services, Func<IConfigurationSection> getSection) where TOptions : class
        {
            _ = services.AddOptions<TOptions>().Bind(getSection());
            return services;
        }

        internal static IServiceCollection RegisterHttpClients(this IServiceCollection services)
        {
            // Adding the HTTP interface with a retry
            _ = services
                .AddHttpClient(AzureServiceBusWriter.HttpClientName)
                .SetHandlerLifetime(TimeSpan.FromMinutes(10))
                .AddTransientHttpErrorPolicy(p => p.WaitAndRetryAsync(GetSleepDurations()));

            return services;
        }

        private static IEnumerable<TimeSpan> GetSleepDurations()
        {
            // fastFirst makes the first retry immediate, and later delays grow from a one-second
            // median with random jitter; with AddTransientHttpErrorPolicy, a request failing with
            // network errors, 5xx or 408 can run up to eleven times in all.
            return Backoff.DecorrelatedJitterBackoffV2(medianFirstRetryDelay: TimeSpan.FromSeconds(1), retryCount: 10, fastFirst: true);
        }
    }
}
