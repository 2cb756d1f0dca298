// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): marks a workflow
// property as a setting that editors fill in.
using System;

namespace Umbraco.Forms.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public SettingAttribute(string name) => Name = name;

        public string Name { get; }

        public int DisplayOrder { get; set; }

        public string Description { get; set; } = string.Empty;

        public string View { get; set; } = string.Empty;

        /// <summary>
        /// Comma-separated choices for a list view.
        /// </summary>
        public string PreValues { get; set; } = string.Empty;
    }
}
