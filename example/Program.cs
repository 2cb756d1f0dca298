// Example host: does the part of Umbraco CMS with Umbraco Forms that loads this plug-in and runs
// its workflow on one submission, read from a JSON file given on the command line.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Configuration;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Persistence.Dtos;
using Umbraco.Forms.Core.Providers;

namespace EVRAVIA.Umbraco.WorkflowTypes.Example
{
    public static class Program
    {
        /// <summary>
        /// Input: workflowTypeId, settings by property name (as Forms stores them) and the record.
        /// Prints each settings error, else the workflow's status; exits non-zero unless Completed.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var input = JObject.Parse(File.ReadAllText(args[0]));

            var workflowTypeId = Guid.Parse(input.Value<string>("workflowTypeId")!);

            using var provider = BuildContainer(new ServiceCollection());
            var workflow = provider.GetRequiredService<WorkflowCollection>().First(wt => wt.Id == workflowTypeId);

            var defaults = provider.GetRequiredService<IOptions<FormDesignSettings>>().Value
                .SettingsCustomization.WorkflowTypes[workflow.Id.ToString()];
            foreach (var setting in defaults)
            {
                SetSetting(workflow, setting.Key, setting.Value.DefaultValue);
            }

            foreach (var setting in input.Value<JObject>("settings")!.Properties())
            {
                SetSetting(workflow, setting.Name, setting.Value is JValue value ? (string?)value : setting.Value.ToString());
            }

            var errors = workflow.ValidateSettings();
            foreach (var error in errors)
            {
                Console.WriteLine(error.Message);
            }

            if (errors.Count > 0)
            {
                return 1;
            }

            var record = input["record"]!.ToObject<Record>()!;
            var status = await workflow.ExecuteAsync(new WorkflowExecutionContext(record));
            Console.WriteLine(status);
            return status == WorkflowExecutionStatus.Completed ? 0 : 1;
        }

        /// <summary>
        /// Composes the plug-in on a real UmbracoBuilder, as Umbraco does at startup, and builds
        /// the container.
        /// </summary>
        public static ServiceProvider BuildContainer(IServiceCollection services)
        {
            var loggerFactory = NullLoggerFactory.Instance;
            var assemblyProvider = new DefaultUmbracoAssemblyProvider(typeof(Program).Assembly, loggerFactory, null);
            var typeFinder = new TypeFinder(loggerFactory.CreateLogger<TypeFinder>(), assemblyProvider, Array.Empty<string>(), null);
            var typeLoader = new TypeLoader(typeFinder, loggerFactory.CreateLogger<TypeLoader>(), null);
            var builder = new UmbracoBuilder(services, new ConfigurationBuilder().Build(), typeLoader);

            new Startup().Compose(builder);
            builder.Build();

            return services.BuildServiceProvider();
        }

        private static void SetSetting(WorkflowType workflow, string name, string? value) =>
            workflow.GetType().GetProperty(name)!.SetValue(workflow, value);
    }
}
