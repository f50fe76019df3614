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
    /// Request logic eligibility checking
    /// </summary>
    [Preserve]
    [DataContract(Name = "purchase-eligibility-request")]
    internal class PurchaseEligibilityRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseEligibilityRequest" /> class.
        /// </summary>
        /// <param name="catalogListingIds">Array of catalog listing IDs (required).</param>
        [Preserve]
        public PurchaseEligibilityRequest(List<string> catalogListingIds)
        {
            // The only argument has no default, so callers must pass a list. A null is stored as
            // given and leaves the key out of both forms below.
            this.CatalogListingIds = catalogListingIds;
        }

        /// <summary>
        /// Array of catalog listing IDs
        /// </summary>
        /// <value>Array of catalog listing IDs</value>
        [Preserve]
        [DataMember(Name = "catalogListingIds", IsRequired = true, EmitDefaultValue = true)]
        public List<string> CatalogListingIds { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // With one field there is no separator to manage. The output is either empty or a
            // single pair with no trailing comma.
            var output = string.Empty;
            if (CatalogListingIds != null)
            {
                output += $"catalogListingIds,{CatalogListingIds}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            var queryParams = new Dictionary<string, string>();
            if (CatalogListingIds != null)
            {
                var value = CatalogListingIds.ToString();
                queryParams.Add("catalogListingIds", value);
            }

            return queryParams;
        }
    }
}
