// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): the collection of
// workflow types, built on Umbraco's own collection builder.
using System;
using System.Collections.Generic;
using Umbraco.Cms.Core.Composing;

namespace Umbraco.Forms.Core.Providers
{
    public class WorkflowCollectionBuilder : LazyCollectionBuilderBase<WorkflowCollectionBuilder, WorkflowCollection, WorkflowType>
    {
        protected override WorkflowCollectionBuilder This => this;
    }

    public class WorkflowCollection : BuilderCollectionBase<WorkflowType>
    {
        public WorkflowCollection(Func<IEnumerable<WorkflowType>> items)
            : base(items)
        {
        }
    }
}
