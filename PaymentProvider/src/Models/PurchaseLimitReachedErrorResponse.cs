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
    /// PurchaseLimitReachedErrorResponse
    /// </summary>
    [Preserve]
    [DataContract(Name = "purchase-limit-reached-error-response")]
    internal class PurchaseLimitReachedErrorResponse
    {
        /// <summary>
        /// Defines Type
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum TypeOptions
        {
            /// <summary>
            /// Enum ProblemsPurchaseLimitReached for value: problems/purchase-limit-reached
            /// </summary>
            [EnumMember(Value = "problems/purchase-limit-reached")]
            ProblemsPurchaseLimitReached = 1
        }
        /// <summary>
        /// Defines Status
        /// </summary>
        public enum StatusOptions
        {
            /// <summary>
            /// Enum _409 for value: 409
            /// </summary>
            _409 = 409
        }
        /// <summary>
        /// Defines Code
        /// </summary>
        public enum CodeOptions
        {
            /// <summary>
            /// Enum _40901 for value: 40901
            /// </summary>
            _40901 = 40901
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseLimitReachedErrorResponse" /> class.
        /// </summary>
        /// <param name="type">An absolute URI that identifies the problem type.  (required).</param>
        /// <param name="title">A short, human-readable summary of the problem type..</param>
        /// <param name="status">status (required).</param>
        /// <param name="code">code (required).</param>
        /// <param name="detail">A human-readable explanation specific to this occurrence of the problem..</param>
        [Preserve]
        public PurchaseLimitReachedErrorResponse(TypeOptions type, StatusOptions status, CodeOptions code, string title = default(string), string detail = default(string))
        {
            // type, status and code take enums with one member each, so the only defined values
            // are ProblemsPurchaseLimitReached, _409 and _40901. Each member is nonzero, so
            // default(TypeOptions), default(StatusOptions) and default(CodeOptions) name no
            // member. title and detail are optional strings.
            this.Type = type;
            this.Title = title;
            this.Status = status;
            this.Code = code;
            this.Detail = detail;
        }

        /// <summary>
        /// An absolute URI that identifies the problem type.
        /// </summary>
        /// <value>An absolute URI that identifies the problem type.</value>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DataMember(Name = "type", IsRequired = true, EmitDefaultValue = true)]
        public TypeOptions Type { get; }

        /// <summary>
        /// A short, human-readable summary of the problem type.
        /// </summary>
        /// <value>A short, human-readable summary of the problem type.</value>
        [Preserve]
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; }

        /// <summary>
        /// Gets Status
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DataMember(Name = "status", IsRequired = true, EmitDefaultValue = true)]
        public StatusOptions Status { get; }

        /// <summary>
        /// Gets Code
        /// </summary>
        [Preserve]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DataMember(Name = "code", IsRequired = true, EmitDefaultValue = true)]
        public CodeOptions Code { get; }

        /// <summary>
        /// A human-readable explanation specific to this occurrence of the problem.
        /// </summary>
        /// <value>A human-readable explanation specific to this occurrence of the problem.</value>
        [Preserve]
        [DataMember(Name = "detail", EmitDefaultValue = false)]
        public string Detail { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // The three enum fields are value types and are written with no null check. They
            // interpolate as member names, so the output starts
            // "type,ProblemsPurchaseLimitReached,".
            var output = string.Empty;
            output += $"type,{Type},";
            if (Title != null)
            {
                output += $"title,{Title},";
            }
            // Status and code appear as the member names "_409" and "_40901", not as the numbers
            // 409 and 40901.
            output += $"status,{Status},";
            output += $"code,{Code},";
            if (Detail != null)
            {
                // detail is the last pair and has no trailing comma. A null detail leaves the
                // output ending in a comma after the code pair.
                output += $"detail,{Detail}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            // The map always holds type, status and code. title and detail add keys only when not
            // null, so there are three to five entries.
            var queryParams = new Dictionary<string, string>();
            // Enum.ToString gives the member name, not the EnumMember text used in JSON:
            // "ProblemsPurchaseLimitReached" here, not "problems/purchase-limit-reached".
            var type = Type.ToString();
            queryParams.Add("type", type);
            if (Title != null)
            {
                var value = Title.ToString();
                queryParams.Add("title", value);
            }
            var status = Status.ToString();
            queryParams.Add("status", status);
            var code = Code.ToString();
            queryParams.Add("code", code);
            if (Detail != null)
            {
                var value = Detail.ToString();
                queryParams.Add("detail", value);
            }

            return queryParams;
        }
    }
}
