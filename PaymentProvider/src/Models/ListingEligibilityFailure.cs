using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Eligibility information for a single listing that could not be checked.
    /// </summary>
    [Preserve]
    [DataContract(Name = "listing-eligibility-failure")]
    internal class ListingEligibilityFailure
    {
        /// <summary>
        /// Newtonsoft.Json creates instances through this constructor, so parameter names must keep
        /// matching the JSON keys.
        /// </summary>
        [Preserve]
        public ListingEligibilityFailure(string catalogListingId, ReasonOptions reason)
        {
            this.CatalogListingId = catalogListingId;
            // ReasonOptions starts at 1, so default(ReasonOptions) is 0, which has no named
            // member; such a value prints as "0" below.
            this.Reason = reason;
        }

        /// <summary>
        /// Defines Reason
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ReasonOptions
        {
            /// <summary>
            /// Enum CatalogUnavailable for catalog_unavailable
            /// </summary>
            [EnumMember(Value = "catalog_unavailable")]
            CatalogUnavailable = 1,
            /// <summary>
            /// Enum ListingNotFound for listing_not_found
            /// </summary>
            [EnumMember(Value = "listing_not_found")]
            ListingNotFound = 2,
            /// <summary>
            /// Enum InvalidPurchaseLimit for invalid_purchase_limit
            /// </summary>
            [EnumMember(Value = "invalid_purchase_limit")]
            InvalidPurchaseLimit = 3
        }

        /// <summary>
        /// ID of the listing (external ID or name from catalog).
        /// </summary>
        /// <value>ID of the listing (external ID or name from catalog).</value>
        [DataMember(Name="catalogListingId", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string CatalogListingId { get; }

        /// <summary>
        /// Reason why eligibility could not be checked for this listing.
        /// </summary>
        /// <value>Reason why eligibility could not be checked for this listing.</value>
        [JsonConverter(typeof(StringEnumConverter))]
        [DataMember(Name="reason", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public ReasonOptions Reason { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            if (this.CatalogListingId != null)
            {
                parameter += "catalogListingId," + this.CatalogListingId + ",";
            }
            
            // ToString() gives the C# member name, e.g. "ListingNotFound". StringEnumConverter
            // writes the JSON string instead, e.g. "listing_not_found".
            parameter += "reason," + this.Reason.ToString();

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            
            if (this.CatalogListingId != null)
            {
                string catalogListingIdValue = this.CatalogListingId.ToString();
                parameters.Add("catalogListingId", catalogListingIdValue);
            }
            // Uses the same member-name form as the path text. Reason is always added, because an
            // enum is never null.
            string reasonValue = this.Reason.ToString();
            parameters.Add("reason", reasonValue);
            return parameters;
        }
    }
}
