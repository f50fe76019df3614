/*
 * Represents the service's reply after an order is created. It holds identifiers, payment-provider
 * details, optional embedded data, line items, status, lifecycle timestamps, and a caller-supplied
 * reference and metadata. Json.NET builds it through the constructor because every property is
 * get-only, so the instance never changes after deserialization. Id, Status, CreatedAt and
 * UpdatedAt are required JSON members; the rest are optional and are left out of JSON when at
 * their defaults. Both helpers walk the properties in declaration order, writing value-type
 * members unconditionally and skipping null reference and nullable members. GetAsQueryParam also
 * leaves out EmbeddedInfo and LineItems.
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
    /// Response to an order creation request. The specific location of the embedded information varies by payment provider.
    /// </summary>
    [Preserve]
    [DataContract(Name = "order-response")]
    internal class OrderResponse
    {
        /// <summary>
        /// Parameter order differs from property order: the four required values come first so the
        /// optional ones can take defaults. The nullable timestamps default to null, while the Guid
        /// parameters default to default(Guid).
        /// </summary>
        [Preserve]
        public OrderResponse(Guid id, string status, DateTime createdAt, DateTime updatedAt, Guid projectId = default(Guid), Guid environmentId = default(Guid), string playerId = default(string), string paymentProvider = default(string), string paymentProviderResourceId = default(string), string url = default(string), string uiMode = default(string), OrderResponseEmbeddedInfo embeddedInfo = default(OrderResponseEmbeddedInfo), List<OrderResponseLineItemsInner> lineItems = default(List<OrderResponseLineItemsInner>), DateTime? fulfilledAt = default(DateTime?), DateTime? revokedAt = default(DateTime?), string customReferenceId = default(string), Dictionary<string, string> metadata = default(Dictionary<string, string>))
        {
            // Assignments follow property declaration order rather than parameter order, so Status
            // is set between LineItems and FulfilledAt.
            this.Id = id;
            this.ProjectId = projectId;
            // Because Guid cannot be null, an absent projectId or environmentId arrives as
            // default(Guid) and cannot be told apart from that value sent explicitly.
            this.EnvironmentId = environmentId;
            this.PlayerId = playerId;
            this.PaymentProvider = paymentProvider;
            this.PaymentProviderResourceId = paymentProviderResourceId;
            this.Url = url;
            // UiMode is stored as returned. OrderRequest defaults it to "hosted", but this
            // response type applies no default.
            this.UiMode = uiMode;
            this.EmbeddedInfo = embeddedInfo;
            this.LineItems = lineItems;
            // Status is stored as free text; this type does not restrict it to a fixed set of
            // values.
            this.Status = status;
            // A null FulfilledAt or RevokedAt is left out of the JSON and out of both helper
            // outputs.
            this.FulfilledAt = fulfilledAt;
            this.RevokedAt = revokedAt;
            this.CustomReferenceId = customReferenceId;
            this.Metadata = metadata;
            this.CreatedAt = createdAt;
            this.UpdatedAt = updatedAt;
        }

        /// <summary>
        /// Gets or Sets Id
        /// </summary>
        [DataMember(Name="id", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public Guid Id { get; }

        /// <summary>
        /// Gets or Sets ProjectId
        /// </summary>
        [DataMember(Name="projectId", EmitDefaultValue=false)]
        [Preserve]
        public Guid ProjectId { get; }

        /// <summary>
        /// Gets or Sets EnvironmentId
        /// </summary>
        [DataMember(Name="environmentId", EmitDefaultValue=false)]
        [Preserve]
        public Guid EnvironmentId { get; }

        /// <summary>
        /// Gets or Sets PlayerId
        /// </summary>
        [DataMember(Name="playerId", EmitDefaultValue=false)]
        [Preserve]
        public string PlayerId { get; }

        /// <summary>
        /// Gets or Sets PaymentProvider
        /// </summary>
        [DataMember(Name="paymentProvider", EmitDefaultValue=false)]
        [Preserve]
        public string PaymentProvider { get; }

        /// <summary>
        /// Gets or Sets PaymentProviderResourceId
        /// </summary>
        [DataMember(Name="paymentProviderResourceId", EmitDefaultValue=false)]
        [Preserve]
        public string PaymentProviderResourceId { get; }

        /// <summary>
        /// Gets or Sets Url
        /// </summary>
        [DataMember(Name="url", EmitDefaultValue=false)]
        [Preserve]
        public string Url { get; }

        /// <summary>
        /// Gets or Sets UiMode
        /// </summary>
        [DataMember(Name="uiMode", EmitDefaultValue=false)]
        [Preserve]
        public string UiMode { get; }

        /// <summary>
        /// Gets or Sets EmbeddedInfo
        /// </summary>
        [DataMember(Name="embeddedInfo", EmitDefaultValue=false)]
        [Preserve]
        public OrderResponseEmbeddedInfo EmbeddedInfo { get; }

        /// <summary>
        /// Gets or Sets fulfillable line items in this order.
        /// </summary>
        [DataMember(Name="lineItems", EmitDefaultValue=false)]
        [Preserve]
        public List<OrderResponseLineItemsInner> LineItems { get; }

        /// <summary>
        /// Gets or Sets Status
        /// </summary>
        /// <example>Order payment is pending</example>
        [DataMember(Name="status", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string Status { get; }

        /// <summary>
        /// Gets or Sets FulfilledAt
        /// </summary>
        [DataMember(Name="fulfilledAt", EmitDefaultValue=false)]
        [Preserve]
        public DateTime? FulfilledAt { get; }

        /// <summary>
        /// Gets or Sets RevokedAt
        /// </summary>
        [DataMember(Name="revokedAt", EmitDefaultValue=false)]
        [Preserve]
        public DateTime? RevokedAt { get; }

        /// <summary>
        /// Gets or Sets CustomReferenceId
        /// </summary>
        [DataMember(Name="customReferenceId", EmitDefaultValue=false)]
        [Preserve]
        public string CustomReferenceId { get; }

        /// <summary>
        /// Gets or Sets Metadata
        /// </summary>
        [DataMember(Name="metadata", EmitDefaultValue=false)]
        [Preserve]
        public Dictionary<string, string> Metadata { get; }

        /// <summary>
        /// Gets or Sets CreatedAt
        /// </summary>
        [DataMember(Name="createdAt", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public DateTime CreatedAt { get; }

        /// <summary>
        /// Gets or Sets UpdatedAt
        /// </summary>
        [DataMember(Name="updatedAt", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public DateTime UpdatedAt { get; }

        /// <summary>
        /// Concatenates comma-separated key,value pairs, e.g.
        /// "id,&lt;guid&gt;,projectId,&lt;guid&gt;,environmentId,&lt;guid&gt;,status,&lt;status&gt;,createdAt,&lt;time&gt;,updatedAt,&lt;time&gt;"
        /// when every other optional member is null.
        /// </summary>
        internal string SerializeAsPathParam()
        {
            // Each step appends one key,value pair followed by a comma separator, except the final
            // updatedAt pair.
            string parameter = "";
            
            // Id, ProjectId and EnvironmentId are Guids, so they are always written, including
            // ProjectId and EnvironmentId left at default(Guid) when absent from the JSON.
            parameter += "id," + this.Id.ToString() + ",";

            parameter += "projectId," + this.ProjectId.ToString() + ",";
            
            parameter += "environmentId," + this.EnvironmentId.ToString() + ",";
            
            // Each optional string is written only when non-null. An empty string still yields its
            // key followed by an empty value, e.g. "playerId,,".
            if (this.PlayerId != null)
            {
                parameter += "playerId," + this.PlayerId + ",";
            }
            
            if (this.PaymentProvider != null)
            {
                parameter += "paymentProvider," + this.PaymentProvider + ",";
            }
            
            if (this.PaymentProviderResourceId != null)
            {
                parameter += "paymentProviderResourceId," + this.PaymentProviderResourceId + ",";
            }
            
            if (this.Url != null)
            {
                parameter += "url," + this.Url + ",";
            }
            
            if (this.UiMode != null)
            {
                parameter += "uiMode," + this.UiMode + ",";
            }
            
            // Nested objects and collections are written through their ToString() and only when
            // non-null.
            if (this.EmbeddedInfo != null)
            {
                parameter += "embeddedInfo," + this.EmbeddedInfo.ToString() + ",";
            }
            
            if (this.LineItems != null)
            {
                parameter += "lineItems," + this.LineItems.ToString() + ",";
            }
            
            if (this.Status != null)
            {
                parameter += "status," + this.Status + ",";
            }
            
            // FulfilledAt and RevokedAt are DateTime?, so the null check skips them when unset.
            // When set, Nullable.ToString() gives the DateTime text in the current culture's
            // format.
            if (this.FulfilledAt != null)
            {
                parameter += "fulfilledAt," + this.FulfilledAt.ToString() + ",";
            }
            
            if (this.RevokedAt != null)
            {
                parameter += "revokedAt," + this.RevokedAt.ToString() + ",";
            }
            
            if (this.CustomReferenceId != null)
            {
                parameter += "customReferenceId," + this.CustomReferenceId + ",";
            }
            
            if (this.Metadata != null)
            {
                parameter += "metadata," + this.Metadata.ToString() + ",";
            }
            
            // CreatedAt and UpdatedAt are non-nullable and always written. UpdatedAt comes last
            // and takes no trailing comma, so the string never ends with a comma.
            parameter += "createdAt," + this.CreatedAt.ToString() + ",";
            
            parameter += "updatedAt," + this.UpdatedAt.ToString();

            return parameter;
        }

        /// <summary>
        /// Builds a dictionary with the same keys as the string form, except embeddedInfo and
        /// lineItems, which are never added. The keys are distinct literals, so Dictionary.Add
        /// cannot throw for a duplicate.
        /// </summary>
        internal Dictionary<string,string> GetAsQueryParam()
        {
            var parameters = new Dictionary<string, string>();
            // The three Guids are added even when left at default(Guid).
            string idValue = this.Id.ToString();
            parameters.Add("id", idValue);
            string projectIdValue = this.ProjectId.ToString();
            parameters.Add("projectId", projectIdValue);
            string environmentIdValue = this.EnvironmentId.ToString();
            parameters.Add("environmentId", environmentIdValue);
            
            // Optional strings follow the same rule as in the string form: present when non-null,
            // absent otherwise.
            if (this.PlayerId != null)
            {
                string playerIdValue = this.PlayerId.ToString();
                parameters.Add("playerId", playerIdValue);
            }

            if (this.PaymentProvider != null)
            {
                string paymentProviderValue = this.PaymentProvider.ToString();
                parameters.Add("paymentProvider", paymentProviderValue);
            }
            
            if (this.PaymentProviderResourceId != null)
            {
                string paymentProviderResourceIdValue = this.PaymentProviderResourceId.ToString();
                parameters.Add("paymentProviderResourceId", paymentProviderResourceIdValue);
            }
            
            if (this.Url != null)
            {
                string urlValue = this.Url.ToString();
                parameters.Add("url", urlValue);
            }
            
            if (this.UiMode != null)
            {
                string uiModeValue = this.UiMode.ToString();
                parameters.Add("uiMode", uiModeValue);
            }
            
            // Status is required in JSON but is still null-checked, since the constructor accepts
            // null.
            if (this.Status != null)
            {
                string statusValue = this.Status.ToString();
                parameters.Add("status", statusValue);
            }
            
            if (this.FulfilledAt != null)
            {
                // Nullable.ToString() on a set value formats the inner DateTime with the current
                // culture, so the same timestamp may print differently on different devices.
                string fulfilledAtValue = this.FulfilledAt.ToString();
                parameters.Add("fulfilledAt", fulfilledAtValue);
            }
            
            if (this.RevokedAt != null)
            {
                string revokedAtValue = this.RevokedAt.ToString();
                parameters.Add("revokedAt", revokedAtValue);
            }
            
            if (this.CustomReferenceId != null)
            {
                string customReferenceIdValue = this.CustomReferenceId.ToString();
                parameters.Add("customReferenceId", customReferenceIdValue);
            }
            
            if (this.Metadata != null)
            {
                string metadataValue = this.Metadata.ToString();
                parameters.Add("metadata", metadataValue);
            }
            // CreatedAt and UpdatedAt always appear, formatted in the same culture-dependent way.
            string createdAtValue = this.CreatedAt.ToString();
            parameters.Add("createdAt", createdAtValue);
            string updatedAtValue = this.UpdatedAt.ToString();
            parameters.Add("updatedAt", updatedAtValue);
            // The dictionary holds between 5 and 15 entries: the five value-type keys always, plus
            // up to ten optional ones.
            return parameters;
        }
    }
}
