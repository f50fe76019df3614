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
    /// UpdateOrderRequest
    /// </summary>
    [Preserve]
    [DataContract(Name = "update-order-request")]
    internal class UpdateOrderRequest
    {
        /// <summary>
        /// Defines Status
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum StatusOptions
        {
            /// <summary>
            /// Enum Fulfilled for value: fulfilled
            /// </summary>
            [EnumMember(Value = "fulfilled")]
            Fulfilled = 1,
            /// <summary>
            /// Enum Cancelled for value: cancelled
            /// </summary>
            [EnumMember(Value = "cancelled")]
            Cancelled = 2,
            /// <summary>
            /// Enum Revoked for value: revoked
            /// </summary>
            [EnumMember(Value = "revoked")]
            Revoked = 3
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateOrderRequest" /> class.
        /// </summary>
        /// <param name="status">status (required).</param>
        [Preserve]
        public UpdateOrderRequest(StatusOptions status)
        {
            // Members start at 1, so default(StatusOptions) is 0. That value names no member and
            // has no EnumMember text for JSON.
            this.Status = status;
        }

        /// <summary>
        /// Gets Status
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DataMember(Name = "status", IsRequired = true, EmitDefaultValue = true)]
        public StatusOptions Status { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            var output = string.Empty;
            // Status is a value type and is always written. The path form is a single pair such as
            // "status,Fulfilled", using the member name rather than the lowercase JSON value.
            output += $"status,{Status}";

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            var queryParams = new Dictionary<string, string>();
            // Enum.ToString gives capitalised "Fulfilled", "Cancelled" or "Revoked". The JSON form
            // uses "fulfilled", "cancelled" or "revoked" through the converter.
            var status = Status.ToString();
            queryParams.Add("status", status);

            return queryParams;
        }
    }
}
