using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Unity.Services.Authentication.Internal;

namespace UnityEngine.Purchasing.PaymentProviderService.PaymentProvider
{
    /// <summary>
    /// Shared part of the operation requests: each one builds its URL from the base path, its
    /// JSON body from its model (none for a GET) and its headers from the access token and the
    /// configuration.
    /// </summary>
    internal abstract class PaymentProviderApiBaseRequest
    {
        /// <summary>
        /// The body model serialized by ConstructBody; null sends no body.
        /// </summary>
        protected virtual object BodyModel => null;

        public abstract string ConstructUrl(string requestBasePath);

        public byte[] ConstructBody()
        {
            return BodyModel == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(BodyModel));
        }

        /// <summary>
        /// Accept (and Content-Type with a body) JSON; "Authorization: Bearer token" when the
        /// access token holds one; then the configuration's headers, which win on the same name.
        /// </summary>
        public Dictionary<string, string> ConstructHeaders(IAccessToken accessToken, Configuration operationConfiguration = null)
        {
            var headers = new Dictionary<string, string> { { "Accept", "application/json" } };
            if (BodyModel != null)
            {
                headers.Add("Content-Type", "application/json");
            }
            if (!string.IsNullOrEmpty(accessToken?.AccessToken))
            {
                headers.Add("Authorization", "Bearer " + accessToken.AccessToken);
            }
            if (operationConfiguration?.Headers != null)
            {
                foreach (var header in operationConfiguration.Headers)
                {
                    headers[header.Key] = header.Value;
                }
            }
            return headers;
        }

        /// <summary>
        /// Joins base path and path with one slash, then appends the query pairs (escaped, a list
        /// repeating its key); pairs with a null value are left out.
        /// </summary>
        protected static string BuildUrl(string basePath, string path, params KeyValuePair<string, string>[] query)
        {
            var url = basePath.TrimEnd('/') + path;
            var pairs = query.Where(q => q.Value != null)
                .Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)).ToList();
            return pairs.Count == 0 ? url : url + "?" + string.Join("&", pairs);
        }
    }

    /// <summary>
    /// GET /v1/payment-providers
    /// </summary>
    internal class ListPaymentProvidersRequest : PaymentProviderApiBaseRequest
    {
        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/payment-providers");
    }

    /// <summary>
    /// POST /v1/purchase-eligibility with a PurchaseEligibilityRequest body.
    /// </summary>
    internal class GetPurchaseEligibilityRequest : PaymentProviderApiBaseRequest
    {
        public GetPurchaseEligibilityRequest(Models.PurchaseEligibilityRequest purchaseEligibilityRequest)
        {
            PurchaseEligibilityRequest = purchaseEligibilityRequest;
        }

        public Models.PurchaseEligibilityRequest PurchaseEligibilityRequest { get; }
        protected override object BodyModel => PurchaseEligibilityRequest;

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/purchase-eligibility");
    }

    /// <summary>
    /// POST /v1/orders with an OrderRequest body.
    /// </summary>
    internal class InitiatePaymentProviderOrderRequest : PaymentProviderApiBaseRequest
    {
        public InitiatePaymentProviderOrderRequest(Models.OrderRequest orderRequest)
        {
            OrderRequest = orderRequest;
        }

        public Models.OrderRequest OrderRequest { get; }
        protected override object BodyModel => OrderRequest;

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/orders");
    }

    /// <summary>
    /// GET /v1/orders/{orderId}
    /// </summary>
    internal class GetOrderRequest : PaymentProviderApiBaseRequest
    {
        public GetOrderRequest(string orderId)
        {
            OrderId = orderId;
        }

        public string OrderId { get; }

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/orders/" + Uri.EscapeDataString(OrderId));
    }

    /// <summary>
    /// PATCH /v1/orders/{orderId} with a Models.UpdateOrderRequest body (the new status). This
    /// wrapper and that body share a name; they live in different namespaces.
    /// </summary>
    internal class UpdateOrderRequest : PaymentProviderApiBaseRequest
    {
        public UpdateOrderRequest(string orderId, Models.UpdateOrderRequest updateOrderRequest)
        {
            OrderId = orderId;
            UpdateOrderRequestBody = updateOrderRequest;
        }

        public string OrderId { get; }
        public Models.UpdateOrderRequest UpdateOrderRequestBody { get; }
        protected override object BodyModel => UpdateOrderRequestBody;

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/orders/" + Uri.EscapeDataString(OrderId));
    }

    /// <summary>
    /// GET /v1/orders/entitled: the calling player's orders that grant an entitlement.
    /// </summary>
    internal class ListEntitledRequest : PaymentProviderApiBaseRequest
    {
        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/orders/entitled");
    }

    /// <summary>
    /// GET /v1/store-overrides?skus=a&amp;skus=b: which product each store SKU overrides.
    /// </summary>
    internal class LookupStoreOverridesRequest : PaymentProviderApiBaseRequest
    {
        public LookupStoreOverridesRequest(List<string> skus)
        {
            Skus = skus;
        }

        public List<string> Skus { get; }

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/store-overrides",
            (Skus ?? new List<string>()).Select(s => new KeyValuePair<string, string>("skus", s)).ToArray());
    }

    /// <summary>
    /// POST /v1/orders/link-outs with a LinkOutSessionRegisterRequest body.
    /// </summary>
    internal class RegisterLinkOutSessionRequest : PaymentProviderApiBaseRequest
    {
        public RegisterLinkOutSessionRequest(Models.LinkOutSessionRegisterRequest linkOutSessionRegisterRequest)
        {
            LinkOutSessionRegisterRequest = linkOutSessionRegisterRequest;
        }

        public Models.LinkOutSessionRegisterRequest LinkOutSessionRegisterRequest { get; }
        protected override object BodyModel => LinkOutSessionRegisterRequest;

        public override string ConstructUrl(string requestBasePath) => BuildUrl(requestBasePath, "/v1/orders/link-outs");
    }
}
