/*
 * Carries the embedded information an order response may include: a required client secret and an
 * optional publishable key. Both are set once through the constructor and mapped to the JSON
 * fields clientSecret and publishableKey.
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
    /// OrderResponseEmbeddedInfo
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_response_embeddedInfo")]
    internal class OrderResponseEmbeddedInfo
    {
        /// <summary>
        /// clientSecret is a required JSON member; publishableKey defaults to null and is then left
        /// out of the JSON.
        /// </summary>
        [Preserve]
        public OrderResponseEmbeddedInfo(string clientSecret, string publishableKey = default(string))
        {
            this.ClientSecret = clientSecret;
            this.PublishableKey = publishableKey;
        }

        /// <summary>
        /// Gets or Sets ClientSecret
        /// </summary>
        [DataMember(Name="clientSecret", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string ClientSecret { get; }

        /// <summary>
        /// Gets or Sets PublishableKey
        /// </summary>
        [DataMember(Name="publishableKey", EmitDefaultValue=false)]
        [Preserve]
        public string PublishableKey { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            if (this.ClientSecret != null)
            {
                // A trailing comma follows the clientSecret pair so that publishableKey can be
                // appended. With PublishableKey null, the string ends in that comma, e.g.
                // "clientSecret,<value>,".
                parameter += "clientSecret," + this.ClientSecret + ",";
            }
            
            if (this.PublishableKey != null)
            {
                parameter += "publishableKey," + this.PublishableKey;
            }

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            
            // Each value is added only when non-null, giving zero to two entries;
            // string.ToString() returns the same string.
            if (this.ClientSecret != null)
            {
                string clientSecretValue = this.ClientSecret.ToString();
                parameters.Add("clientSecret", clientSecretValue);
            }
            
            if (this.PublishableKey != null)
            {
                string publishableKeyValue = this.PublishableKey.ToString();
                parameters.Add("publishableKey", publishableKeyValue);
            }
            return parameters;
        }
    }
}
