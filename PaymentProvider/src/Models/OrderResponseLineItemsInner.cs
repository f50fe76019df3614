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
    /// OrderResponseLineItemsInner
    /// </summary>
    [Preserve]
    [DataContract(Name = "order_response_lineItems_inner")]
    internal class OrderResponseLineItemsInner
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderResponseLineItemsInner" /> class.
        /// </summary>
        /// <param name="sku">Product identifier defined in your Unity project&#39;s UGS catalog.  (required if &#x60;uSku&#x60; absent).</param>
        /// <param name="catalogListingId">API &#x60;name&#x60; of the listing in the UGS catalog (for example &#x60;ALL_LEVELS&#x60;).  Preferred over &#x60;sku&#x60;.  (optional).</param>
        /// <param name="productType">productType (optional).</param>
        [Preserve]
        public OrderResponseLineItemsInner(string sku = default(string), string catalogListingId = default(string), string productType = default(string))
        {
            // All three arguments are optional and stored as given. A null field is left out of
            // the JSON body, because every member has EmitDefaultValue false. Both serializers
            // below also skip it.
            this.Sku = sku;
            this.CatalogListingId = catalogListingId;
            this.ProductType = productType;
        }

        /// <summary>
        /// Product identifier defined in your Unity project&#39;s UGS catalog.  (required if &#x60;uSku&#x60; absent)
        /// </summary>
        /// <value>Product identifier defined in your Unity project&#39;s UGS catalog.  (required if &#x60;uSku&#x60; absent)</value>
        [Preserve]
        [DataMember(Name = "sku", EmitDefaultValue = false)]
        public string Sku { get; }

        /// <summary>
        /// API &#x60;name&#x60; of the listing in the UGS catalog (for example &#x60;ALL_LEVELS&#x60;).  Preferred over &#x60;sku&#x60;. 
        /// </summary>
        /// <value>API &#x60;name&#x60; of the listing in the UGS catalog (for example &#x60;ALL_LEVELS&#x60;).  Preferred over &#x60;sku&#x60;. </value>
        [Preserve]
        [DataMember(Name = "catalogListingId", EmitDefaultValue = false)]
        public string CatalogListingId { get; }

        /// <summary>
        /// Gets ProductType
        /// </summary>
        [Preserve]
        [DataMember(Name = "productType", EmitDefaultValue = false)]
        public string ProductType { get; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        internal string SerializeAsPathParam()
        {
            // Pairs are written as name,value in declaration order, and each pair but productType
            // ends with a comma. With only sku "A1" and productType "consumable" set, the result
            // is "sku,A1,productType,consumable".
            var output = string.Empty;
            if (Sku != null)
            {
                output += $"sku,{Sku},";
            }
            if (CatalogListingId != null)
            {
                output += $"catalogListingId,{CatalogListingId},";
            }
            if (ProductType != null)
            {
                output += $"productType,{ProductType}";
            }

            return output;
        }

        internal Dictionary<string, string> GetAsQueryParam()
        {
            // Each key is a distinct literal, so Add never meets a duplicate here. A null field
            // adds no key, and with all three null the map is empty.
            var queryParams = new Dictionary<string, string>();
            if (Sku != null)
            {
                var value = Sku.ToString();
                queryParams.Add("sku", value);
            }
            if (CatalogListingId != null)
            {
                var value = CatalogListingId.ToString();
                queryParams.Add("catalogListingId", value);
            }
            if (ProductType != null)
            {
                var value = ProductType.ToString();
                queryParams.Add("productType", value);
            }

            return queryParams;
        }
    }
}
