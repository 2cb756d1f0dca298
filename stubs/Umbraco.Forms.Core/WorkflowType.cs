// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): the workflow type base
// that Forms runs on each submission, with only the members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;

namespace Umbraco.Forms.Core
{
    /// <summary>
    /// A workflow step offered to form editors; its settings are the properties that carry a
    /// SettingAttribute.
    /// </summary>
    public abstract class WorkflowType
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Icon { get; set; } = string.Empty;

        public string Group { get; set; } = string.Empty;

        public abstract Task<WorkflowExecutionStatus> ExecuteAsync(WorkflowExecutionContext context);

        public abstract List<Exception> ValidateSettings();
    }
}
