/*
 * Resolves form values from a JSON field map: SetupMap loads an array of alias entries into
 * instance state, and every later lookup uses the first entry with that alias. An entry either
 * carries a static value, which always wins, or points at a form field by id, whose value is read
 * from the Umbraco Forms record and can be swapped for the chosen option's caption when
 * configured. CreateTemplateMap produces a blank map from aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EVRAVIA.Umbraco.WorkflowTypes.Settings;
using Umbraco.Forms.Core.Persistence.Dtos;

namespace EVRAVIA.Umbraco.WorkflowTypes.Services
{
    internal class FieldMapReader : IFieldMapReader
    {
        private sealed class FieldInfo
        {
            /// <summary>
            /// Sentinel for a missing alias; TryGetFieldByAlias compares by reference, so only this
            /// instance means not found.
            /// </summary>
            public static FieldInfo Empty { get; } = new FieldInfo();

            [JsonProperty("alias")]
            public string? Alias { get; set; }

            /// <summary>
            /// The map's "value" key holds the form field id.
            /// </summary>
            [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
            public Guid? FieldId { get; set; }

            [JsonProperty("staticValue", NullValueHandling = NullValueHandling.Ignore)]
            public string? StaticValue { get; set; }
        }

        private readonly IOptions<DefaultFieldMaps> Maps;
        private FieldInfo[] FieldMap = Array.Empty<FieldInfo>();

        public FieldMapReader(IOptions<DefaultFieldMaps> maps) => Maps = maps;

        /// <summary>
        /// A null map becomes an empty string before parsing, and a null parse result falls back to
        /// an empty array, so every lookup then returns its default.
        /// </summary>
        public void SetupMap(string? fieldMap) => FieldMap = JsonConvert.DeserializeObject<FieldInfo[]>(fieldMap ?? "") ?? Array.Empty<FieldInfo>();

        public bool IsFieldSet(string alias)
        {
            if (!TryGetFieldByAlias(alias, out var field))
            {
                return false;
            }

            return HasStaticValue(field) || HasFieldMapped(field);
        }

        /// <summary>
        /// Static values go through bool.Parse, which accepts only true or false in any casing and
        /// throws on anything else; mapped record values are cast directly.
        /// </summary>
        public bool GetFieldAsBool(string alias, Record record, bool defaultValue) =>
            GetField(alias, record, sv => bool.Parse(sv), defaultValue);

        public string GetFieldAsString(string alias, Record record, string defaultValue) =>
            GetField(alias, record, (sv) => sv, defaultValue);

        private T GetField<T>(string alias, Record record, Func<string, T> parseStaticValue, T defaultValue)
        {
            // try find the field and if we can't, return the default value
            if (!TryGetFieldByAlias(alias, out var field))
            {
                return defaultValue;
            }

            // if there is a static value we should *always* prefer that
            if (HasStaticValue(field))
            {
                return parseStaticValue(field.StaticValue!);
            }

            // if there is no field value then fallback to the default value
            if (field.FieldId == null)
            {
                return defaultValue;
            }

            // get the field value from the record. if there isn't one then return the default
            var val = record.GetRecordField(field.FieldId.Value);
            if (val == null || !val.HasValue())
            {
                return defaultValue;
            }

            // Captions are used only when the alias is listed in SendPreValueCaption and the form
            // field defines options; the first record value is matched to option values as a
            // string, and no match gives the default.
            if (UsePreValueCaption(alias, record, field.FieldId.Value))
            {
                return GetPreValueCaption(record, field.FieldId.Value, val.Values[0]?.ToString(), defaultValue);
            }

            // always prefer to do a string value cast if we can
            if (val.Values[0] is DateTime)
            {
                return (T)(object)val.Values[0].ToString()! ?? defaultValue;
            }

            // then try and cast whatever we have
            return (T)val.Values[0];
        }

        private bool HasStaticValue(FieldInfo field) => !string.IsNullOrEmpty(field.StaticValue);

        private bool HasFieldMapped(FieldInfo field) => field.FieldId != null && field.FieldId != Guid.Empty;

        private bool TryGetFieldByAlias(string alias, out FieldInfo field)
        {
            field = Array.Find(FieldMap, fm => fm.Alias == alias) ?? FieldInfo.Empty;

            return field != FieldInfo.Empty;
        }

        private bool UsePreValueCaption(string alias, Record rec, Guid fieldId)
        {
            // is this one of the configured fields
            if (!Maps.Value!.SendPreValueCaption.Contains(alias))
            {
                return false;
            }

            // does the form field have the values set
            var values = rec.RecordFields[fieldId].Field?.PreValues;
            if (values?.Any() != true)
            {
                return false;
            }

            return true;
        }

        private T GetPreValueCaption<T>(Record rec, Guid fieldId, string? val, T defaultValue)
        {
            var values = rec.RecordFields[fieldId].Field?.PreValues;
            var pv = values?.FirstOrDefault(v => v.Value == val);
            if (pv?.Caption is null)
            {
                return defaultValue;
            }

            return (T)(object)pv.Caption;
        }

        /// <summary>
        /// Example: CreateTemplateMap("email", "phone") gives
        /// [{"alias":"email"},{"alias":"phone"}], since null field ids and static values are
        /// skipped.
        /// </summary>
        public static string CreateTemplateMap(params string[] fieldAliases) =>
            JsonConvert.SerializeObject(fieldAliases.Select(a => new FieldInfo { Alias = a }));

        /// <summary>
        /// Every entry whose alias is not ignored becomes a key, holding null when nothing
        /// resolves; two such entries sharing an alias make ToDictionary throw.
        /// </summary>
        public IReadOnlyDictionary<string, object> GetExtraFields(Record record, params string[] ignoreAliases) =>
            Array.FindAll(FieldMap, m => !ignoreAliases.Contains(m.Alias))
                .ToDictionary(m => m.Alias!, m => GetField<object>(m.Alias!, record, (v) => v, null!));
    }
}
