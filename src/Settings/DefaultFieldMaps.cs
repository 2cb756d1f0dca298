/*
 * Settings bound from configuration; FieldMapReader reads SendPreValueCaption to choose aliases
 * sent as option captions. Both lists start empty when unset.
 */
using System;

namespace EVRAVIA.Umbraco.WorkflowTypes.Settings
{
    // return Umbraco.Forms custom workflow configuration default values
    public class DefaultFieldMaps
    {
        public const string SectionName = "EVRAVIA.Umbraco.WorkflowTypes:DefaultFieldMaps";

        public string[] SendToResponsys { get; set; } = Array.Empty<string>();

        public string[] SendPreValueCaption { get; set; } = Array.Empty<string>();
    }
}
