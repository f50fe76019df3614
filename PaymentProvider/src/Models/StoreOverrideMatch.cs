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
    /// StoreOverrideMatch
    /// </summary>
    [Preserve]
    [DataContract(Name = "store-override-match")]
    internal class StoreOverrideMatch
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StoreOverrideMatch" /> class.
        /// </summary>
        /// <param name="uSku">The product&#39;s uSku (required).</param>
        /// <param name="type">A validation of store id found in uSku and separate store identifier (required).</param>
        [Preserve]
        public StoreOverrideMatch(string uSku, string type)
        {
            // Both arguments are required by the signature, but null is not rejected. A null field
            // is dropped from both serialized forms.
            this.USku = uSku;
            this.Type = type;
        }

        /// <summary>
        /// The product&#39;s uSku
        /// </summary>
        /// <value>The product&#39;s uSku</value>
        [Preserve]
        [DataMember(Name = "uSku", IsRequired = true, EmitDefaultValue = true)]
        public string USku { get; }

        /// <summary>
        /// A validation of store id found in uSku and separate store identifier
        /// </summary>
        /// <value>A validation of store id found in uSku and separate store identifier</value>
        [Preserve]
        [DataMember(Name = "type", IsRequired = true, EmitDefaultValue = true)]
        public string Type { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // uSku comes first with a trailing comma and type last without one. For example, uSku
            // "U1" and type "T" give "uSku,U1,type,T".
            var output = string.Empty;
            if (USku != null)
            {
                output += $"uSku,{USku},";
            }
            if (Type != null)
            {
                output += $"type,{Type}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            // Keys match the DataMember names, including the lowercase u in "uSku", so query names
            // line up with the JSON ones.
            var queryParams = new Dictionary<string, string>();
            if (USku != null)
            {
                var value = USku.ToString();
                queryParams.Add("uSku", value);
            }
            if (Type != null)
            {
                var value = Type.ToString();
                queryParams.Add("type", value);
            }

            return queryParams;
        }
    }
}
