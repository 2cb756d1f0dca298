/*
 * Registers the SendToResponsysWorkflowType workflow with Umbraco Forms when Umbraco composes its
 * services. Compose first builds a configuration root, then passes it to the service and HTTP
 * client registrations. It then adds the workflow type to the workflow collection and queues a
 * step that gives the workflow's designer settings default values. Those defaults are computed
 * only when FormDesignSettings is resolved, and they read the same stored Config.
 */
namespace EVRAVIA.Umbraco.WorkflowTypes
{
    using global::Umbraco.Cms.Core.Composing;
    using global::Umbraco.Cms.Core.DependencyInjection;
    using global::Umbraco.Forms.Core;
    using global::Umbraco.Forms.Core.Configuration;
    using global::Umbraco.Forms.Core.Configuration.Validation;
    using global::Umbraco.Forms.Core.Providers;

    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    using System.Collections.Generic;

    using EVRAVIA.Umbraco.WorkflowTypes.Ioc;
    using EVRAVIA.Umbraco.WorkflowTypes.Services;
    using EVRAVIA.Umbraco.WorkflowTypes.Settings;
    using EVRAVIA.Umbraco.WorkflowTypes.Workflow;

    public class Startup : IComposer
    {
        private IConfigurationRoot Config;

        public void Compose(IUmbracoBuilder builder)
        {
            // Config has to exist before RegisterServices receives it and before the
            // post-configure callback later reads it.
            EnsureConfigurationRoot();

            builder.Services.RegisterServices(Config)
                   .RegisterHttpClients();

            builder.WithCollectionBuilder<WorkflowCollectionBuilder>()
                .Add<SendToResponsysWorkflowType>();

            // PostConfigure delegates run after all Configure delegates, when the options are
            // first built, not during Compose.
            builder.Services.PostConfigure<FormDesignSettings>((FormDesignSettings fd) =>
            {
                AddSendToResponsysWorkflowSettings(fd.SettingsCustomization);
            });
        }

        private void AddSendToResponsysWorkflowSettings(SettingsCustomization settings)
        {
            // Keyed by the workflow type's id as a string, so the designer ties these defaults to
            // that workflow.
            settings.WorkflowTypes.Add(Constants.WorkflowTypeIds.SendToResponsys.ToString(),
                                       new Dictionary<string, ProviderSettingsCustomizationDetail>()
            {
                { "FormTypeCode", new ProviderSettingsCustomizationDetail() { DefaultValue = "WebForm" } },
                { "FieldMap",     new ProviderSettingsCustomizationDetail()
                                  {
                                      DefaultValue = GetResponsysFieldMapDefault()
                                  }
                }
            });
        }

        private string GetResponsysFieldMapDefault()
        {
            DefaultFieldMaps fieldMaps = new DefaultFieldMaps();
            // Binding fills a fresh instance, so keys absent from the section keep
            // DefaultFieldMaps' own defaults.
            Config.GetSection(DefaultFieldMaps.SectionName).Bind(fieldMaps);

            return FieldMapReader.CreateTemplateMap(fieldMaps.SendToResponsys);
        }

        private void EnsureConfigurationRoot()
        {
            // The null check makes later calls reuse the first root that was built.
            if (Config == null)
            {
                // Environment variables are added after the JSON file, so a matching key overrides
                // the file, and a missing file is tolerated.
                Config = new ConfigurationBuilder()
                             .AddJsonFile("App_Plugins/EVRAVIA.Umbraco.WorkflowTypes/evravia.workflowTypes.settings.json", optional: true, reloadOnChange: true)
                             .AddEnvironmentVariables().Build();
            }
        }
    }
}
