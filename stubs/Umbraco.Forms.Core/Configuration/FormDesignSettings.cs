// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): the design settings
// whose customisation gives each workflow type's setting defaults.
using System.Collections.Generic;
using Umbraco.Forms.Core.Configuration.Validation;

namespace Umbraco.Forms.Core.Configuration
{
    public class FormDesignSettings
    {
        public SettingsCustomization SettingsCustomization { get; } = new SettingsCustomization();
    }

    public class SettingsCustomization
    {
        /// <summary>
        /// Keyed by the workflow type id's string, then by setting property name.
        /// </summary>
        public Dictionary<string, Dictionary<string, ProviderSettingsCustomizationDetail>> WorkflowTypes { get; } =
            new Dictionary<string, Dictionary<string, ProviderSettingsCustomizationDetail>>();
    }
}
