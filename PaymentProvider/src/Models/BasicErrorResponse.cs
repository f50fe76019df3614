using UnityEngine.Scripting;
using System.Runtime.Serialization;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Problem body of an error status (401, 403, 404, 409 on update, 422, 429, 5xx).
    /// </summary>
    [Preserve]
    [DataContract(Name = "basic-error-response")]
    internal class BasicErrorResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BasicErrorResponse" /> class.
        /// </summary>
        /// <param name="type">An identifier of the problem type, such as "problems/unauthorized" (required).</param>
        /// <param name="status">The HTTP status code (required).</param>
        /// <param name="code">The service's error code, such as 40101 (required).</param>
        /// <param name="title">A short, human-readable summary of the problem type.</param>
        /// <param name="detail">A human-readable explanation specific to this occurrence of the problem.</param>
        [Preserve]
        public BasicErrorResponse(string type, int status, int code, string title = default(string), string detail = default(string))
        {
            this.Type = type;
            this.Status = status;
            this.Code = code;
            this.Title = title;
            this.Detail = detail;
        }

        [Preserve]
        [DataMember(Name = "type", IsRequired = true, EmitDefaultValue = true)]
        public string Type { get; }

        [Preserve]
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; }

        [Preserve]
        [DataMember(Name = "status", IsRequired = true, EmitDefaultValue = true)]
        public int Status { get; }

        [Preserve]
        [DataMember(Name = "code", IsRequired = true, EmitDefaultValue = true)]
        public int Code { get; }

        [Preserve]
        [DataMember(Name = "detail", EmitDefaultValue = false)]
        public string Detail { get; }
    }
}
