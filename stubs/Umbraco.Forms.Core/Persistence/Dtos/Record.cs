// Stand-in for Umbraco Forms (a paid add-on that no registry here serves): a submitted form and
// its field values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Forms.Core.Persistence.Dtos
{
    public class Record
    {
        public Guid UniqueId { get; set; }

        /// <summary>
        /// The submitted fields, keyed by the form field's id.
        /// </summary>
        public Dictionary<Guid, RecordField> RecordFields { get; } = new Dictionary<Guid, RecordField>();

        public RecordField? GetRecordField(Guid fieldId) => RecordFields.TryGetValue(fieldId, out var field) ? field : null;
    }

    public class RecordField
    {
        public Field? Field { get; set; }

        public List<object> Values { get; } = new List<object>();

        /// <summary>
        /// True when the field holds a value other than null or an empty string.
        /// </summary>
        public bool HasValue() => Values.Any(v => v != null && v.ToString() != string.Empty);
    }

    /// <summary>
    /// The form field; a choice field lists its options as prevalues.
    /// </summary>
    public class Field
    {
        public List<FieldPrevalue> PreValues { get; } = new List<FieldPrevalue>();
    }

    public class FieldPrevalue
    {
        public string Value { get; set; } = string.Empty;

        public string Caption { get; set; } = string.Empty;
    }
}
