/*
 * Checks how FieldMapReader turns a JSON field map and a submitted record into outgoing values. A
 * static value wins over the record, and an unset, empty or unmapped field falls back to the
 * caller's default. A choice field named in SendPreValueCaption yields its chosen prevalue's
 * caption, and mapped fields outside the ignore list come back as extras. The constructor gives
 * each test a new reader and record: it loads the map, then adds one field per mapped id.
 */
using System;
using Microsoft.Extensions.Options;
using EVRAVIA.Umbraco.WorkflowTypes.Services;
using EVRAVIA.Umbraco.WorkflowTypes.Settings;
using Umbraco.Forms.Core.Persistence.Dtos;
using Xunit;
using Record = Umbraco.Forms.Core.Persistence.Dtos.Record;

namespace EVRAVIA.Umbraco.WorkflowTypes.Tests
{
    public class FieldMapReaderTests
    {
        private static readonly Guid BrandId = Guid.NewGuid();
        private static readonly Guid EmailId = Guid.NewGuid();
        private static readonly Guid TitleId = Guid.NewGuid();
        private static readonly Guid BirthId = Guid.NewGuid();
        private static readonly Guid StoreId = Guid.NewGuid();
        private static readonly DateTime Birth = new DateTime(1990, 12, 10);

        /// <summary>
        /// Only the "title" alias is listed in SendPreValueCaption, so it is the one field expected
        /// to turn a stored prevalue into its caption.
        /// </summary>
        private readonly FieldMapReader Reader = new FieldMapReader(Options.Create(new DefaultFieldMaps { SendPreValueCaption = new[] { "title" } }));
        private readonly Record Record = new Record();

        public FieldMapReaderTests()
        {
            // Each entry sets up one case. brand has a field id and a static value, and phone has
            // no field id. lastName is absent from the map, so the tests reach each fallback.
            Reader.SetupMap($@"[
                {{""alias"":""brand"",""value"":""{BrandId}"",""staticValue"":""KP""}},
                {{""alias"":""email"",""value"":""{EmailId}""}},
                {{""alias"":""phone""}},
                {{""alias"":""title"",""value"":""{TitleId}""}},
                {{""alias"":""dateOfBirth"",""value"":""{BirthId}""}},
                {{""alias"":""store"",""value"":""{StoreId}""}}]");
            Add(BrandId, "TZ");
            // An empty string counts as no value, so email must give the default even though it is
            // mapped and present.
            Add(EmailId, "");
            // The stored "2" matches the second prevalue, so the reader is expected to send "Ms"
            // rather than "2".
            Add(TitleId, "2").Field = new Field { PreValues = { new FieldPrevalue { Value = "1", Caption = "Mr" }, new FieldPrevalue { Value = "2", Caption = "Ms" } } };
            // A DateTime rather than a string, to check that non-string values come out as their
            // ToString text.
            Add(BirthId, Birth);
            Add(StoreId, "Sydney");
        }

        [Fact]
        public void GetField_PrefersStaticValue_ElseDefaultWhenUnsetOrEmpty()
        {
            Assert.Equal("KP", Reader.GetFieldAsString("brand", Record, "none"));
            Assert.Equal("none", Reader.GetFieldAsString("email", Record, "none"));
            Assert.Equal("none", Reader.GetFieldAsString("phone", Record, "none"));
            Assert.Equal("none", Reader.GetFieldAsString("lastName", Record, "none"));
            Assert.True(Reader.IsFieldSet("brand"));
            Assert.False(Reader.IsFieldSet("phone"));
        }

        [Fact]
        public void GetField_SendsChoiceCaptionAndDateAsText()
        {
            Assert.Equal("Ms", Reader.GetFieldAsString("title", Record, "none"));
            Assert.Equal(Birth.ToString(), Reader.GetFieldAsString("dateOfBirth", Record, "none"));
        }

        [Fact]
        public void GetExtraFields_LeavesOutIgnoredAliases()
        {
            // Every mapped alias except store is ignored, so store is the only extra expected.
            var extra = Reader.GetExtraFields(Record, "brand", "email", "phone", "title", "dateOfBirth");

            Assert.Equal("Sydney", Assert.Single(extra, f => f.Key == "store").Value);
            Assert.Single(extra);
        }

        /// <summary>
        /// Adds a one-value field under the given id and returns it so the caller can attach a
        /// Field with prevalues.
        /// </summary>
        private RecordField Add(Guid id, object value)
        {
            var field = new RecordField();
            field.Values.Add(value);
            Record.RecordFields.Add(id, field);
            return field;
        }
    }
}
