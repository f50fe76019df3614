using UnityEngine.Scripting;
using System.Runtime.Serialization;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    /// <summary>
    /// Problem body of a 400 (the request failed validation); detail names what is wrong. Same fields as
    /// <see cref="BasicErrorResponse" />.
    /// </summary>
    [Preserve]
    [DataContract(Name = "initiate-payment-provider-order-400-response")]
    internal class InitiatePaymentProviderOrder400Response : BasicErrorResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InitiatePaymentProviderOrder400Response" /> class.
        /// </summary>
        [Preserve]
        public InitiatePaymentProviderOrder400Response(string type, int status, int code, string title = default(string), string detail = default(string))
            : base(type, status, code, title, detail)
        {
        }
    }
}
