using UnityEngine.Scripting;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// PurchaseEligibilityResponse
    /// </summary>
    [Preserve]
    [DataContract(Name = "purchase-eligibility-response")]
    internal class PurchaseEligibilityResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseEligibilityResponse" /> class.
        /// </summary>
        /// <param name="listings">Listings that are eligible for purchase (required).</param>
        /// <param name="failures">Listings that have failed eligibility checks.  (required).</param>
        [Preserve]
        public PurchaseEligibilityResponse(List<ListingEligibility> listings, List<ListingEligibilityFailure> failures)
        {
            // Both lists are stored as given. A null list is skipped by the path serializer below.
            this.Listings = listings;
            this.Failures = failures;
        }

        /// <summary>
        /// Listings that are eligible for purchase
        /// </summary>
        /// <value>Listings that are eligible for purchase</value>
        [Preserve]
        [DataMember(Name = "listings", IsRequired = true, EmitDefaultValue = true)]
        public List<ListingEligibility> Listings { get; }

        /// <summary>
        /// Listings that have failed eligibility checks. 
        /// </summary>
        /// <value>Listings that have failed eligibility checks. </value>
        [Preserve]
        [DataMember(Name = "failures", IsRequired = true, EmitDefaultValue = true)]
        public List<ListingEligibilityFailure> Failures { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // listings is written first with a trailing comma and failures last without one. If
            // failures is null, the output ends with a comma after the listings pair.
            var output = string.Empty;
            if (Listings != null)
            {
                output += $"listings,{Listings},";
            }
            if (Failures != null)
            {
                output += $"failures,{Failures}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            // No field is added, so the result is always an empty map whatever the lists hold.
            var queryParams = new Dictionary<string, string>();

            return queryParams;
        }
    }
}
