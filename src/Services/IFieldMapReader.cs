/*
 * Contract for reading form values through a field map; in the implementation, SetupMap must run
 * first, since every other member reads the map it loads.
 */
using System.Collections.Generic;
using Umbraco.Forms.Core.Persistence.Dtos;

namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    public interface IFieldMapReader
    {
        void SetupMap(string fieldMap);

        bool IsFieldSet(string alias);

        bool GetFieldAsBool(string alias, Record record, bool defaultValue);

        string GetFieldAsString(string alias, Record record, string defaultValue);

        IReadOnlyDictionary<string, object> GetExtraFields(Record record, params string[] ignoreAliases);
    }
}
