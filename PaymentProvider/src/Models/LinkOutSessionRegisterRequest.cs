/*
 * Holds the player identity and optional device details for registering a link-out session, as an
 * immutable object set only through its constructor. Two helpers flatten it into a comma-separated
 * key,value string or a query dictionary.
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
    /// Request payload for registering a new link-out session, which optionally includes device information for the player's device. 
    /// </summary>
    [Preserve]
    [DataContract(Name = "link-out-session-register-request")]
    internal class LinkOutSessionRegisterRequest
    {
        /// <summary>
        /// Json.NET must fill these get-only properties through this constructor, matching its
        /// parameter names to the JSON fields.
        /// </summary>
        [Preserve]
        public LinkOutSessionRegisterRequest(PlayerIdentity identity, DeviceInfo deviceInfo = default(DeviceInfo))
        {
            this.Identity = identity;
            // DeviceInfo may be null; the deviceInfo JSON field is then left out because
            // EmitDefaultValue is false.
            this.DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Gets or Sets Identity
        /// </summary>
        [DataMember(Name="identity", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public PlayerIdentity Identity { get; }

        /// <summary>
        /// Gets or Sets DeviceInfo
        /// </summary>
        [DataMember(Name="deviceInfo", EmitDefaultValue=false)]
        [Preserve]
        public DeviceInfo DeviceInfo { get; }

        /// <summary>
        /// Builds key,value pairs, e.g. "identity,&lt;Identity text&gt;,deviceInfo,&lt;DeviceInfo
        /// text&gt;", and skips any property that is null.
        /// </summary>
        internal string SerializeAsPathParam()
        {
            string parameter = "";
            
            if (this.Identity != null)
            {
                parameter += "identity," + this.Identity.ToString() + ",";
            }
            
            if (this.DeviceInfo != null)
            {
                parameter += "deviceInfo," + this.DeviceInfo.ToString();
            }

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            // Neither property is added, so callers always get an empty dictionary.
            var parameters = new Dictionary<string, string>();
            return parameters;
        }
    }
}
