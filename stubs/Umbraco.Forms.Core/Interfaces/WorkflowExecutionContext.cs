// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): what a workflow is run
// on.
using Umbraco.Forms.Core.Persistence.Dtos;

namespace Umbraco.Forms.Core.Interfaces
{
    public class WorkflowExecutionContext
    {
        public WorkflowExecutionContext(Record record) => Record = record;

        public Record Record { get; }
    }
}
