// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): one setting's
// customisation.
namespace Umbraco.Forms.Core.Configuration.Validation
{
    public class ProviderSettingsCustomizationDetail
    {
        public string? DefaultValue { get; set; }
    }
}
