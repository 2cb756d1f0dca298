// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): a workflow's outcome.
namespace Umbraco.Forms.Core.Enums
{
    public enum WorkflowExecutionStatus
    {
        Completed,
        Failed,
    }
}
