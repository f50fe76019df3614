using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.Purchasing.PaymentProviderService.PaymentProvider;

namespace UnityEngine.Purchasing.PaymentProviderService.Apis.PaymentProvider
{
    /// <summary>
    /// Contract implemented by PaymentProviderApiClient. Every operation takes a request object
    /// plus an optional per-call Configuration that overrides the client's; passing null uses the
    /// client configuration alone. Each operation returns a Response holding both the raw HTTP
    /// response and the typed body. Get, initiate and update return a single OrderResponse. The
    /// entitled list returns a List of OrderResponse, and store override lookup returns
    /// string-keyed dictionaries nested two deep. Failures are declared as ApiException or
    /// ApiValidationException.
    /// </summary>
    internal interface IPaymentProviderApiClient
{
        /// <summary>
        /// Get Order
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="GetOrderRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> GetOrderAsync(GetOrderRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// Get Purchase Eligibility
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="GetPurchaseEligibilityRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.PurchaseEligibilityResponse>> GetPurchaseEligibilityAsync(GetPurchaseEligibilityRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// Initiate Payment Provider Order
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="InitiatePaymentProviderOrderRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> InitiatePaymentProviderOrderAsync(InitiatePaymentProviderOrderRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// List Entitled
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="ListEntitledRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<List<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>>> ListEntitledAsync(ListEntitledRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// List Payment Providers
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="ListPaymentProvidersRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.PaymentProvidersResponse>> ListPaymentProvidersAsync(ListPaymentProvidersRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// Lookup Overrides
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="LookupStoreOverridesRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<Dictionary<string, Dictionary<string, UnityEngine.Purchasing.PaymentProviderService.Models.StoreOverrideMatch>>>> LookupStoreOverridesAsync(LookupStoreOverridesRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// Register link out issuance and redemption session
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="RegisterLinkOutSessionRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.LinkOutSessionRegisterResponse>> RegisterLinkOutSessionAsync(RegisterLinkOutSessionRequest request, Configuration operationConfiguration = null);

        /// <summary>
        /// Update Order
        /// </summary>
        /// <remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        /// </remarks>
        /// <param name="request">The <see cref="UpdateOrderRequest"/> object containing the required parameters.</param>
        /// <param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        /// <returns>A <see cref="Response{T}"/>.</returns>
        /// <exception cref="ApiException">Api Exception</exception>
        /// <exception cref="ApiValidationException">Api Validation Error</exception>
        Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> UpdateOrderAsync(UpdateOrderRequest request, Configuration operationConfiguration = null);

    }
}
