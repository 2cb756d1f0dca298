/*
 * Contract for validating queue settings and sending one form result, reporting success.
 */
using System;
using System.Dynamic;

namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    public interface IMsgQueueWriter
    {
        bool AreOptionsValid();

        bool SendRequest(Guid resultId, dynamic formFields);
    }
}
