/*
 * Holds fixed values shared by the workflow code: one GUID that identifies the workflow type, the
 * aliases that name each form value in a field map, and the allowed brand and country codes as
 * comma-separated strings. None of it is read from configuration, so changing any value needs a
 * rebuild.
 */
using System;

namespace EVRAVIA.Umbraco.WorkflowTypes
{
    internal static class Constants
    {
        public static class WorkflowTypeIds
        {
            public static Guid SendToResponsys { get; } = new Guid("192CF6CA-7454-42DC-B48A-6EF11ED0458E");
        }

        public static class FieldAliases
        {
            /// <summary>
            /// FieldMapReader compares these against each map entry's alias with ordinal,
            /// case-sensitive equality, so a change in spelling or casing leaves saved maps
            /// unmatched.
            /// </summary>
            public const string Consent = "consent";
            public const string Brand = "brand";
            public const string Country = "country";
            public const string Email = "email";
            public const string Phone = "phone";
            public const string FirstName = "firstName";
            public const string Title = "title";
            public const string LastName = "lastName";
            public const string LocationId = "locationId";
            public const string DateOfBirth = "dateOfBirth";
            public const string EventDate = "eventDate";
            public const string EventStartTime = "eventStartTime";
            public const string EventEndTime = "eventEndTime";
            public const string EventReferenceID = "eventReferenceID";
            public const string EventName = "eventName";
            public const string EventTypeName = "eventTypeName";
            public const string EventPartnerName = "eventPartnerName";
            public const string EventActivityName = "eventActivityName";
            public const string EventCategory = "eventCategory";
            public const string EventOfferName = "eventOfferName";
            public const string SourceIdentifier = "sourceIdentifier";
        }

        public static class PreValues
        {
            /// <summary>
            /// Each list is one string with codes separated by commas and no spaces, not an array.
            /// </summary>
            public const string Brands = "TZ,KP,ZB,PL";
            public const string Countries = "AU,ID,IN,PH,NZ,SG,VN";
        }
    }
}
