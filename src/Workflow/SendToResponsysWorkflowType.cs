/*
 * Runs after a form is submitted: it reads the submitted record through a configurable field map
 * and, if the mapped consent field is true, builds a dynamic payload of fixed settings and mapped
 * values. It then hands that payload to a message queue writer, keyed by the record's unique id.
 * The field map reader keeps the map as shared state, so SetupMap must run with the current
 * FieldMap before any field lookup, and both ExecuteAsync and ValidateSettings call it first.
 * ValidateSettings collects every configuration problem into one list instead of stopping at the
 * first one. It reads the Setting attributes through reflection to check the dropdown values
 * against their prevalues.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using EVRAVIA.Umbraco.WorkflowTypes.Services;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Attributes;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Persistence.Dtos;

namespace EVRAVIA.Umbraco.WorkflowTypes.Workflow
{
    public class SendToResponsysWorkflowType : WorkflowType
    {
        /// <summary>
        /// Both services are injected once and reused on every call. FieldReader keeps whatever map
        /// was last passed to SetupMap, so its answers depend on that call having run for this
        /// workflow's FieldMap.
        /// </summary>
        private readonly IMsgQueueWriter MsgQueue;
        private readonly IFieldMapReader FieldReader;

        [Setting("Form type code", DisplayOrder = 1, Description = "Responsys form type code",
            View = "TextString")]
        public string FormTypeCode { get; set; }

        [Setting("Brand", DisplayOrder = 2, View = "DropDownList", PreValues = Constants.PreValues.Brands)]
        public string Brand { get; set; }

        [Setting("Country", DisplayOrder = 3, View = "DropDownList", PreValues = Constants.PreValues.Countries)]
        public string Country { get; set; }

        [Setting("Field map", DisplayOrder = 4,
            Description = "Map fields to send to Responsys. Get values from form fields or assign static values.",
            View = "FieldMapper")]
        public string FieldMap { get; set; }

        /// <summary>
        /// Fixes the identity and labels the forms backoffice uses to list this workflow type. Id
        /// comes from a constant so that saved workflows keep resolving to this class.
        /// </summary>
        public SendToResponsysWorkflowType(IMsgQueueWriter msgQueue, IFieldMapReader fieldReader)
        {
            MsgQueue = msgQueue;
            FieldReader = fieldReader;
            Id = Constants.WorkflowTypeIds.SendToResponsys;
            Name = "Send form to Responsys";
            Description = "Sends the form to EVRAVIA's Responsys";
            Icon = "icon-paper-plane-alt";
            Group = "EVRAVIA";
        }

        public override async Task<WorkflowExecutionStatus> ExecuteAsync(WorkflowExecutionContext context)
        {
            // Loads this workflow's map before any lookup. Without it, consent and every payload
            // value would be read against whatever map the reader held before.
            FieldReader.SetupMap(FieldMap);

            // Check consent field
            var consent = FieldReader.GetFieldAsBool(Constants.FieldAliases.Consent, context.Record, false);

            // If consent not given, stop workflow here and don't send to Responsys.
            // Must return Completed status, not Declined, or form will not save to db.
            if (!consent)
            {
                return await Task.FromResult(WorkflowExecutionStatus.Completed);
            }

            // The payload is built only once consent is true, so nothing reaches the queue for
            // records without consent.
            var formResult = CreateFormResult(context.Record);

            // SendRequest's boolean result alone decides between Completed and Failed. The
            // record's UniqueId goes with the payload so the queued message can be tied back to
            // the stored entry.
            var success = MsgQueue.SendRequest(context.Record.UniqueId, formResult);

            return success
                ? await Task.FromResult(WorkflowExecutionStatus.Completed)
                : await Task.FromResult(WorkflowExecutionStatus.Failed); // null reference exception if we return false here
        }

        public override List<Exception> ValidateSettings()
        {
            // Same ordering need as in ExecuteAsync: the IsFieldSet checks that follow read the
            // map loaded here.
            FieldReader.SetupMap(FieldMap);

            var exceptions = new List<Exception>();

            ValidateRequiredFieldsInMap(exceptions);

            if (string.IsNullOrEmpty(FormTypeCode))
            {
                exceptions.Add(new Exception("'Form type code' has not been set"));
            }

            // A brand passes only if it is non-empty and appears in the property's PreValues list.
            // For example, with prevalues "A,B", a stored "C" adds this error even though a value
            // is set.
            if (string.IsNullOrEmpty(Brand) ||
                !IsAllowedValue(wt => wt.Brand))
            {
                exceptions.Add(new Exception("'Brand' has not been set"));
            }

            if (string.IsNullOrEmpty(Country) ||
                !IsAllowedValue(wt => wt.Country))
            {
                exceptions.Add(new Exception("'Country' has not been set"));
            }

            if (!MsgQueue.AreOptionsValid())
            {
                exceptions.Add(new Exception("Environment settings are not correctly configured. Contact your administrator."));
            }

            return exceptions;
        }

        /// <summary>
        /// Reads the property out of the lambda body as a MemberExpression to get its Setting
        /// attribute, then compiles the lambda and runs it on this instance to get the current
        /// value. It returns false if the lambda is not a plain member access, if the attribute is
        /// missing, or if PreValues is empty, so the caller reports the setting as not set.
        /// </summary>
        private bool IsAllowedValue(Expression<Func<SendToResponsysWorkflowType, string>> prop)
        {
            if (!(prop.Body is MemberExpression memberExpression))
            {
                return false;
            }

            var attribute = memberExpression.Member.GetCustomAttribute<SettingAttribute>();
            if (attribute == null || string.IsNullOrEmpty(attribute.PreValues))
            {
                return false;
            }

            // The split does no trimming, and Contains compares exactly and case-sensitively. With
            // prevalues "A, B", the second entry is " B", so a stored "B" would not match.
            var allowedValues = attribute.PreValues.Split(',');

            var fieldValue = prop.Compile()(this);

            return allowedValues.Contains(fieldValue);
        }

        /// <summary>
        /// Each missing alias adds its own exception, so consent, firstName and email can all be
        /// reported in one validation pass.
        /// </summary>
        private void ValidateRequiredFieldsInMap(IList<Exception> exceptions)
        {
            // Consent is required
            if (!FieldReader.IsFieldSet(Constants.FieldAliases.Consent))
            {
                exceptions.Add(new Exception("'Field map' is missing required field alias 'consent'"));
            }

            if (!FieldReader.IsFieldSet(Constants.FieldAliases.FirstName))
            {
                exceptions.Add(new Exception("'Field map' is missing required field alias 'firstName'"));
            }

            if (!FieldReader.IsFieldSet(Constants.FieldAliases.Email))
            {
                exceptions.Add(new Exception("'Field map' is missing required field alias 'email'"));
            }
        }

        private dynamic CreateFormResult(Record rec)
        {
            // ExpandoObject lets the payload gain members by assignment, which allows extraFields
            // below to be added only when there are any.
            dynamic result = new ExpandoObject();

            // Properties not overridable in fieldmap
            result.formType = FormTypeCode;
            // If the reader returns null for the brand alias, the workflow's Brand setting is used
            // instead. For example, with no brand value from the record and Brand set to "A", the
            // payload carries "A". Country follows the same rule.
            result.brand = FieldReader.GetFieldAsString(Constants.FieldAliases.Brand, rec, null) ?? Brand;
            result.country = FieldReader.GetFieldAsString(Constants.FieldAliases.Country, rec, null) ?? Country;
            // Defaults to false, matching the check in ExecuteAsync. On this path the value is
            // therefore always true.
            result.consent = FieldReader.GetFieldAsBool(Constants.FieldAliases.Consent, rec, false);

            // Properties overridable in fieldmap
            result.email = FieldReader.GetFieldAsString(Constants.FieldAliases.Email, rec, null);
            result.phone = FieldReader.GetFieldAsString(Constants.FieldAliases.Phone, rec, null);
            result.title = FieldReader.GetFieldAsString(Constants.FieldAliases.Title, rec, null);
            result.firstName = FieldReader.GetFieldAsString(Constants.FieldAliases.FirstName, rec, null);
            result.lastName = FieldReader.GetFieldAsString(Constants.FieldAliases.LastName, rec, null);
            result.locationId = FieldReader.GetFieldAsString(Constants.FieldAliases.LocationId, rec, null);
            result.dateOfBirth = FieldReader.GetFieldAsString(Constants.FieldAliases.DateOfBirth, rec, null);
            result.sourceIdentifier = FieldReader.GetFieldAsString(Constants.FieldAliases.SourceIdentifier, rec, null);
            result.eventDate = FieldReader.GetFieldAsString(Constants.FieldAliases.EventDate, rec, null);
            result.eventStartTime = FieldReader.GetFieldAsString(Constants.FieldAliases.EventStartTime, rec, null);
            result.eventEndTime = FieldReader.GetFieldAsString(Constants.FieldAliases.EventEndTime, rec, null);
            result.eventReferenceID = FieldReader.GetFieldAsString(Constants.FieldAliases.EventReferenceID, rec, null);
            result.eventName = FieldReader.GetFieldAsString(Constants.FieldAliases.EventName, rec, null);
            result.eventTypeName = FieldReader.GetFieldAsString(Constants.FieldAliases.EventTypeName, rec, null);
            result.eventPartnerName = FieldReader.GetFieldAsString(Constants.FieldAliases.EventPartnerName, rec, null);
            result.eventActivityName = FieldReader.GetFieldAsString(Constants.FieldAliases.EventActivityName, rec, null);
            result.eventCategory = FieldReader.GetFieldAsString(Constants.FieldAliases.EventCategory, rec, null);
            result.eventOfferName = FieldReader.GetFieldAsString(Constants.FieldAliases.EventOfferName, rec, null);

            // This list names exactly the aliases assigned to the payload above, and it is passed
            // to GetExtraFields to exclude them. Keep it in step with those assignments whenever a
            // named property is added or removed.
            var extraFields = FieldReader.GetExtraFields(rec,
                new[] 
                { 
                    Constants.FieldAliases.Brand,
                    Constants.FieldAliases.Country,
                    Constants.FieldAliases.Consent,
                    Constants.FieldAliases.Email,
                    Constants.FieldAliases.Phone,
                    Constants.FieldAliases.Title,
                    Constants.FieldAliases.FirstName,
                    Constants.FieldAliases.LastName,
                    Constants.FieldAliases.LocationId,
                    Constants.FieldAliases.DateOfBirth,
                    Constants.FieldAliases.SourceIdentifier,
                    Constants.FieldAliases.EventDate,
                    Constants.FieldAliases.EventStartTime,
                    Constants.FieldAliases.EventEndTime,
                    Constants.FieldAliases.EventReferenceID,
                    Constants.FieldAliases.EventName,
                    Constants.FieldAliases.EventTypeName,
                    Constants.FieldAliases.EventPartnerName,
                    Constants.FieldAliases.EventActivityName,
                    Constants.FieldAliases.EventCategory,
                    Constants.FieldAliases.EventOfferName,
                });

            // The extraFields member is added only when the collection is non-null and non-empty.
            // Otherwise the payload has no such member at all, rather than a null or empty one.
            if (extraFields != null && extraFields.Count > 0)
            {
                result.extraFields = extraFields;
            }

            return result;
        }
    }
}
