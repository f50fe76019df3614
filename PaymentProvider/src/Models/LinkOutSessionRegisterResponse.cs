/*
 * Wraps the link-out session ID returned on registration, set once through the constructor. It
 * also offers a string form and a dictionary form of that ID for use as request parameters.
 */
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
    /// Response containing the assigned link-out session ID to reference in subsequent operations and order creation. 
    /// </summary>
    [Preserve]
    [DataContract(Name = "link-out-session-register-response")]
    internal class LinkOutSessionRegisterResponse
    {
        /// <summary>
        /// Json.NET deserializes the response through this constructor, since the property has no
        /// setter.
        /// </summary>
        [Preserve]
        public LinkOutSessionRegisterResponse(Guid linkOutSessionId)
        {
            this.LinkOutSessionId = linkOutSessionId;
        }
        
        /// <summary>
        /// Gets or Sets LinkOutSessionId
        /// </summary>
        [DataMember(Name="linkOutSessionId", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public Guid LinkOutSessionId { get; }

        internal string SerializeAsPathParam()
        {
            string parameter = "";
            // Guid.ToString() uses the hyphenated 36-character form, giving
            // "linkOutSessionId,<guid>" with no trailing comma.
            parameter += "linkOutSessionId," + LinkOutSessionId.ToString();

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            // Always added, since a Guid cannot be null.
            string linkOutSessionIdValue = LinkOutSessionId.ToString();
            parameters.Add("linkOutSessionId", linkOutSessionIdValue);
            return parameters;
        }
    }
}
