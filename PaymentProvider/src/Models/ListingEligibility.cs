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
    /// Eligibility information for a single listing.
    /// </summary>
    [Preserve]
    [DataContract(Name = "listing-eligibility")]
    internal class ListingEligibility
    {
        /// <summary>
        /// Newtonsoft.Json creates instances through this constructor, so parameter names must keep
        /// matching the JSON keys. A missing "nextEligibleAt" or "remaining" arrives as
        /// DateTime.MinValue or 0.
        /// </summary>
        [Preserve]
        public ListingEligibility(string catalogListingId, bool eligible, DateTime nextEligibleAt = default(DateTime), int remaining = default(int))
        {
            this.CatalogListingId = catalogListingId;
            this.Eligible = eligible;
            this.NextEligibleAt = nextEligibleAt;
            // Remaining and NextEligibleAt skip default values when written. A count of 0 and
            // DateTime.MinValue are therefore not sent, and they read back the same as absent.
            this.Remaining = remaining;
        }

        /// <summary>
        /// ID of the listing (external ID or name from catalog).
        /// </summary>
        /// <value>ID of the listing (external ID or name from catalog).</value>
        [DataMember(Name="catalogListingId", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string CatalogListingId { get; }
        
        /// <summary>
        /// Whether the player is eligible to purchase this listing.
        /// </summary>
        /// <value>Whether the player is eligible to purchase this listing.</value>
        [DataMember(Name="eligible", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public bool Eligible { get; }
        
        /// <summary>
        /// Timestamp when the listing will become eligible for purchase.
        /// </summary>
        /// <value>Timestamp when the listing will become eligible for purchase.</value>
        [DataMember(Name="nextEligibleAt", EmitDefaultValue=false)]
        [Preserve]
        public DateTime NextEligibleAt { get; }
        
        /// <summary>
        /// Purchases remaining for the current limit window.
        /// </summary>
        /// <value>Purchases remaining for the current limit window.</value>
        [DataMember(Name="remaining", EmitDefaultValue=false)]
        [Preserve]
        public int Remaining { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            if (this.CatalogListingId != null)
            {
                parameter += "catalogListingId," + this.CatalogListingId + ",";
            }
            
            // A bool concatenates in capitalized form, e.g. "eligible,True,".
            parameter += "eligible," + this.Eligible + ",";
            
            // Written even when unset, and then shows DateTime.MinValue. DateTime.ToString()
            // follows the current culture, so the same instant can give different text on
            // different devices.
            parameter += "nextEligibleAt," + this.NextEligibleAt.ToString() + ",";
            
            parameter += "remaining," + this.Remaining;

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
            string eligibleValue = this.Eligible.ToString();
            parameters.Add("eligible", eligibleValue);
            
            // Uses the same culture-dependent text as the path form; no fixed date format is
            // applied here.
            string nextEligibleAtValue = this.NextEligibleAt.ToString();
            parameters.Add("nextEligibleAt", nextEligibleAtValue);
            string remainingValue = this.Remaining.ToString();
            parameters.Add("remaining", remainingValue);
            return parameters;
        }

    }
}
