/*
 * Holds the success URL and optional cancel URL for an order request, fixed at construction and
 * mapped to the JSON fields successUrl and cancelUrl. The helpers turn the pair into a
 * comma-separated string or a dictionary, skipping whichever URL is null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.Scripting;


namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// OrderRequestRedirectUrls
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_request_redirectUrls")]
    internal class OrderRequestRedirectUrls
    {
        /// <summary>
        /// successUrl is a required JSON member; cancelUrl defaults to null and is then left out of
        /// the JSON.
        /// </summary>
        [Preserve]
        public OrderRequestRedirectUrls(string successUrl, string cancelUrl = default(string))
        {
            this.SuccessUrl = successUrl;
            this.CancelUrl = cancelUrl;
        }

        /// <summary>
        /// Gets or Sets SuccessUrl
        /// </summary>
        [DataMember(Name="successUrl", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string SuccessUrl { get; }

        /// <summary>
        /// Gets or Sets CancelUrl
        /// </summary>
        [DataMember(Name="cancelUrl", EmitDefaultValue=false)]
        [Preserve]
        public string CancelUrl { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            if (this.SuccessUrl != null)
            {
                // The trailing comma separates this pair from cancelUrl. If CancelUrl is null, the
                // string ends with that comma, e.g. "successUrl,<url>,".
                parameter += "successUrl," + this.SuccessUrl + ",";
            }
            
            if (this.CancelUrl != null)
            {
                parameter += "cancelUrl," + this.CancelUrl;
            }

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            
            // Each URL is checked on its own, so the dictionary holds zero, one or two entries.
            if (this.SuccessUrl != null)
            {
                string successUrlValue = this.SuccessUrl.ToString();
                parameters.Add("successUrl", successUrlValue);
            }
            
            if (this.CancelUrl != null)
            {
                string cancelUrlValue = this.CancelUrl.ToString();
                parameters.Add("cancelUrl", cancelUrlValue);
            }
            return parameters;
        }
    }
}
