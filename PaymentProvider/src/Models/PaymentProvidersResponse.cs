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
    /// PaymentProvidersResponse
    /// </summary>
    [Preserve]
    [DataContract(Name = "payment-providers-response")]
    internal class PaymentProvidersResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentProvidersResponse" /> class.
        /// </summary>
        /// <param name="providers">An array of available payment providers. (required).</param>
        /// <param name="paymentOptionsPopupEnabled">Whether the UGS Payment Options popup is enabled for this provider (required).</param>
        /// <param name="testMode">Whether test mode is enabled (required).</param>
        [Preserve]
        public PaymentProvidersResponse(List<string> providers, bool paymentOptionsPopupEnabled, bool testMode)
        {
            // The two flags are value types, so they always hold a value. Only the provider list
            // can be null, and a null list is stored as given.
            this.Providers = providers;
            this.PaymentOptionsPopupEnabled = paymentOptionsPopupEnabled;
            this.TestMode = testMode;
        }

        /// <summary>
        /// An array of available payment providers.
        /// </summary>
        /// <value>An array of available payment providers.</value>
        [Preserve]
        [DataMember(Name = "providers", IsRequired = true, EmitDefaultValue = true)]
        public List<string> Providers { get; }

        /// <summary>
        /// Whether the UGS Payment Options popup is enabled for this provider
        /// </summary>
        /// <value>Whether the UGS Payment Options popup is enabled for this provider</value>
        [Preserve]
        [DataMember(Name = "paymentOptionsPopupEnabled", IsRequired = true, EmitDefaultValue = true)]
        public bool PaymentOptionsPopupEnabled { get; }

        /// <summary>
        /// Whether test mode is enabled
        /// </summary>
        /// <value>Whether test mode is enabled</value>
        [Preserve]
        [DataMember(Name = "testMode", IsRequired = true, EmitDefaultValue = true)]
        public bool TestMode { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            var output = string.Empty;
            if (Providers != null)
            {
                output += $"providers,{Providers},";
            }
            // The flags are written with no null check. A bool interpolates as True or False, so
            // with both flags set as in "paymentOptionsPopupEnabled,True,testMode,False" the text
            // is capitalised.
            output += $"paymentOptionsPopupEnabled,{PaymentOptionsPopupEnabled},";
            output += $"testMode,{TestMode}";

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            var queryParams = new Dictionary<string, string>();
            // A null provider list adds no key. The two flag keys are always added, so the map
            // never holds fewer than two entries.
            if (Providers != null)
            {
                var value = Providers.ToString();
                queryParams.Add("providers", value);
            }
            // bool.ToString gives capitalised "True" or "False", not the lowercase JSON literals.
            var paymentOptionsPopupEnabled = PaymentOptionsPopupEnabled.ToString();
            queryParams.Add("paymentOptionsPopupEnabled", paymentOptionsPopupEnabled);
            var testMode = TestMode.ToString();
            queryParams.Add("testMode", testMode);

            return queryParams;
        }
    }
}
