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
    /// Request payload for creating a new order. The payload varies based on the specific payment provider.
    /// </summary>
    [Preserve]
    [DataContract(Name = "order-request")]
    internal class OrderRequest
    {
        /// <summary>
        /// Player and currency are the only required arguments. The property docs ask for skus or
        /// catalogListingIds; the constructor does not enforce either. uiMode becomes "hosted" only
        /// when the argument is left out; an explicit null removes it from JSON and from both
        /// flattened forms.
        /// </summary>
        [Preserve]
        public OrderRequest(Player player, string currency, List<string> skus = default(List<string>), List<string> catalogListingIds = default(List<string>), string country = default(string), string paymentProvider = default(string), string uiMode = "hosted", string entryChannel = default(string), List<OrderRequestExternalTransactionTokensInner> externalTransactionTokens = default(List<OrderRequestExternalTransactionTokensInner>), OrderRequestRedirectUrls redirectUrls = default(OrderRequestRedirectUrls), string customReferenceId = default(string), Guid linkOutSessionId = default(Guid), Dictionary<string, string> metadata = default(Dictionary<string, string>), DeviceInfo deviceInfo = default(DeviceInfo))
        {
            this.Player = player;
            this.Skus = skus;
            this.CatalogListingIds = catalogListingIds;
            this.Currency = currency;
            this.Country = country;
            this.PaymentProvider = paymentProvider;
            this.UiMode = uiMode;
            this.EntryChannel = entryChannel;
            this.ExternalTransactionTokens = externalTransactionTokens;
            this.RedirectUrls = redirectUrls;
            this.CustomReferenceId = customReferenceId;
            // Defaults to the empty Guid, which EmitDefaultValue=false keeps out of JSON. A real
            // ID comes from a link-out registration, as returned in
            // LinkOutSessionRegisterResponse.
            this.LinkOutSessionId = linkOutSessionId;
            this.Metadata = metadata;
            this.DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Gets or Sets Player
        /// </summary>
        [DataMember(Name="player", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public Player Player { get; }

        /// <summary>
        /// Array of SKU IDs to purchase (required unless catalogListingIds is provided)
        /// </summary>
        /// <value>Array of SKU IDs to purchase (required unless catalogListingIds is provided)</value>
        [DataMember(Name="skus", EmitDefaultValue=false)]
        [Preserve]
        public List<string> Skus { get; }

        /// <summary>
        /// Array of entitlement listing IDs to purchase (required unless skus is provided)
        /// </summary>
        /// <value>Array of entitlement listing IDs to purchase (required unless skus is provided)</value>
        [DataMember(Name="catalogListingIds", EmitDefaultValue=false)]
        [Preserve]
        public List<string> CatalogListingIds { get; }

        /// <summary>
        /// Gets or Sets Currency
        /// </summary>
        /// <example>USD</example>
        [DataMember(Name="currency", IsRequired=true, EmitDefaultValue=true)]
        [Preserve]
        public string Currency { get; }

        /// <summary>
        /// Gets or Sets Country
        /// </summary>
        /// <example>US</example>
        [DataMember(Name="country", EmitDefaultValue=false)]
        [Preserve]
        public string Country { get; }

        /// <summary>
        /// Specifies the payment provider to use for order creation. Available options depend on project configuration. 
        /// </summary>
        /// <value>Specifies the payment provider to use for order creation. Available options depend on project configuration. </value>
        [DataMember(Name="paymentProvider", EmitDefaultValue=false)]
        [Preserve]
        public string PaymentProvider { get; }

        /// <summary>
        /// Gets or Sets UiMode
        /// </summary>
        [DataMember(Name="uiMode", EmitDefaultValue=false)]
        [Preserve]
        public string UiMode { get; }

        /// <summary>
        /// Gets or Sets EntryChannel
        /// </summary>
        [DataMember(Name="entryChannel", EmitDefaultValue=false)]
        [Preserve]
        public string EntryChannel { get; }

        /// <summary>
        /// Array of external transaction tokens from app stores
        /// </summary>
        /// <value>Array of external transaction tokens from app stores</value>
        [DataMember(Name="externalTransactionTokens", EmitDefaultValue=false)]
        [Preserve]
        public List<OrderRequestExternalTransactionTokensInner> ExternalTransactionTokens { get; }

        /// <summary>
        /// Gets or Sets RedirectUrls
        /// </summary>
        [DataMember(Name="redirectUrls", EmitDefaultValue=false)]
        [Preserve]
        public OrderRequestRedirectUrls RedirectUrls { get; }

        /// <summary>
        /// Gets or Sets CustomReferenceId
        /// </summary>
        [DataMember(Name="customReferenceId", EmitDefaultValue=false)]
        [Preserve]
        public string CustomReferenceId { get; }

        /// <summary>
        /// An ID that represents an open link-out. Must have been been created with POST /v1/orders/link-outs. 
        /// </summary>
        /// <value>An ID that represents an open link-out. Must have been been created with POST /v1/orders/link-outs. </value>
        [DataMember(Name="linkOutSessionId", EmitDefaultValue=false)]
        [Preserve]
        public Guid LinkOutSessionId { get; }

        /// <summary>
        /// Gets or Sets Metadata
        /// </summary>
        [DataMember(Name="metadata", EmitDefaultValue=false)]
        [Preserve]
        public Dictionary<string, string> Metadata { get; }

        /// <summary>
        /// Gets or Sets DeviceInfo
        /// </summary>
        [DataMember(Name="deviceInfo", EmitDefaultValue=false)]
        [Preserve]
        public DeviceInfo DeviceInfo { get; }

        internal string SerializeAsPathParam()
        {
            // Each present field appends "name,value,", in declaration order. Only deviceInfo has
            // no trailing comma, so the text ends with a comma whenever DeviceInfo is null.
            string parameter = "";
            
            if (this.Player != null)
            {
                parameter += "player," + this.Player.ToString() + ",";
            }
            
            if (this.Skus != null)
            {
                parameter += "skus," + this.Skus.ToString() + ",";
            }
            
            if (this.CatalogListingIds != null)
            {
                parameter += "catalogListingIds," + this.CatalogListingIds.ToString() + ",";
            }
            
            if (this.Currency != null)
            {
                parameter += "currency," + this.Currency + ",";
            }
            
            if (this.Country != null)
            {
                parameter += "country," + this.Country + ",";
            }
            
            if (this.PaymentProvider != null)
            {
                parameter += "paymentProvider," + this.PaymentProvider + ",";
            }
            
            if (this.UiMode != null)
            {
                parameter += "uiMode," + this.UiMode + ",";
            }

            if (this.EntryChannel != null)
            {
                parameter += "entryChannel," + this.EntryChannel + ",";
            }

            if (this.ExternalTransactionTokens != null)
            {
                parameter += "externalTransactionTokens," + this.ExternalTransactionTokens.ToString() + ",";
            }
            
            if (this.RedirectUrls != null)
            {
                parameter += "redirectUrls," + this.RedirectUrls.ToString() + ",";
            }
            
            if (this.CustomReferenceId != null)
            {
                parameter += "customReferenceId," + this.CustomReferenceId + ",";
            }
            
            // Written unconditionally. Without a session this is the empty Guid's text rather than
            // a missing field, unlike the JSON.
            parameter += "linkOutSessionId," + this.LinkOutSessionId.ToString() + ",";

            if (this.Metadata != null)
            {
                parameter += "metadata," + this.Metadata.ToString() + ",";
            }
            
            if (this.DeviceInfo != null)
            {
                parameter += "deviceInfo," + this.DeviceInfo.ToString();
            }

            return parameter;
        }

        internal Dictionary<string,string> GetAsQueryParam()
        {
            // Player, externalTransactionTokens, redirectUrls and deviceInfo are not added here.
            // Each key is added at most once, so Dictionary.Add never throws on a duplicate.
            var parameters = new Dictionary<string, string>();


            if (this.Skus != null)
            {
                string skusValue = this.Skus.ToString();
                parameters.Add("skus", skusValue);
            }

            if (this.CatalogListingIds != null)
            {
                string catalogListingIdsValue = this.CatalogListingIds.ToString();
                parameters.Add("catalogListingIds", catalogListingIdsValue);
            }

            if (this.Currency != null)
            {
                string currencyValue = this.Currency.ToString();
                parameters.Add("currency", currencyValue);
            }

            if (this.Country != null)
            {
                string countryValue = this.Country.ToString();
                parameters.Add("country", countryValue);
            }

            if (this.PaymentProvider != null)
            {
                string paymentProviderValue = this.PaymentProvider.ToString();
                parameters.Add("paymentProvider", paymentProviderValue);
            }

            // Holds "hosted" unless the caller passed another value or null.
            if (this.UiMode != null)
            {
                string uiModeValue = this.UiMode.ToString();
                parameters.Add("uiMode", uiModeValue);
            }
            if (this.EntryChannel != null)
            {
                string entryChannelValue = this.EntryChannel.ToString();
                parameters.Add("entryChannel", entryChannelValue);
            }
            if (this.CustomReferenceId != null)
            {
                string customReferenceIdValue = this.CustomReferenceId.ToString();
                parameters.Add("customReferenceId", customReferenceIdValue);
            }

            // Always added, even when no session was given.
            string linkOutSessionIdValue = this.LinkOutSessionId.ToString();
            parameters.Add("linkOutSessionId", linkOutSessionIdValue);

            if (this.Metadata != null)
            {
                string metadataValue = this.Metadata.ToString();
                parameters.Add("metadata", metadataValue);
            }

            return parameters;
        }
    }
}
