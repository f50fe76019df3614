/*
 * Sends calls to the payment provider service's eight endpoints over an injected HTTP client and
 * returns typed results. Every method follows the same path: it builds a table from HTTP status
 * code to the type its body should be read as, merges any per-call Configuration over the
 * client's, lets the request object build URL, body and headers (the headers using the shared
 * access token), sends with the merged timeout, and hands the raw response and table to
 * ResponseHandler. The access token and configuration are the only state, both set at
 * construction. The configuration can be replaced later and takes effect from the next call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication.Internal;
using UnityEngine.Purchasing.PaymentProviderService.Http;
using UnityEngine.Purchasing.PaymentProviderService.PaymentProvider;

namespace UnityEngine.Purchasing.PaymentProviderService.Apis.PaymentProvider
{
    /// <summary>
    /// The constructor passes httpClient to BaseApiClient, and each method sends through the base
    /// class's HttpClient member.
    /// </summary>
    internal class PaymentProviderApiClient: BaseApiClient, IPaymentProviderApiClient
    {
        /// <summary>
        /// Handed to every request's ConstructHeaders; it is stored as given, with no null check
        /// here.
        /// </summary>
        private  IAccessToken _accessToken;
        /// <summary>
        /// Ten, in the seconds unit IHttpClient uses for requestTimeout. It serves both as the
        /// timeout in the internal defaults and as the fallback when a merged configuration has no
        /// RequestTimeout.
        /// </summary>
        private const int _baseTimeout = 10;
        /// <summary>
        /// Holds only the caller-supplied layer, which may be null. It is never returned as is,
        /// since the getter always merges it over fresh defaults.
        /// </summary>
        private Configuration _configuration;

        public Configuration Configuration
        {
            // Builds the default layer anew on every read, with the service base path and
            // _baseTimeout; the other two arguments are passed as they stand.
            get
            {
                // Use internal configuration defaults
                var internalConfiguration = new Configuration("https://iap.services.api.unity.com", _baseTimeout, 4, null);
                // _configuration goes first, so by the override rule in the method docs its values
                // win over the defaults.
                return Configuration.MergeConfigurations(_configuration, internalConfiguration);
            }
            // Replaces only the caller layer. A call that has already merged keeps its local
            // merged configuration; the next call picks up the new value.
            set => _configuration = value;
        }

        /// <summary>
        /// Stores its arguments without checks; configuration may be omitted, leaving requests to
        /// the internal defaults plus any per-call configuration.
        /// </summary>
        public PaymentProviderApiClient(IHttpClient httpClient, IAccessToken accessToken, Configuration configuration = null) : base(httpClient)
        {
            _configuration = configuration;
            _accessToken = accessToken;
        }

        ///<summary>
        /// Get Order
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="GetOrderRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> GetOrderAsync(GetOrderRequest request, Configuration operationConfiguration = null)
        {
            // Keys are status codes as strings: 200 maps to the success type, each listed error
            // code to its error body type. Codes outside the table, such as 400 or 409 here, are
            // left to ResponseHandler.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "404", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            // Per-call settings go first and so, per the method docs, override the client's; the
            // Configuration getter has already layered the client's settings over the defaults, so
            // each call merges three layers.
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            // The timeout is the merged RequestTimeout, or _baseTimeout when that is null: a
            // merged value of 30 sends 30, a null one sends 10.
            var response = await HttpClient.MakeRequestAsync(
                "GET",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // ResponseHandler chooses the body type by status code from the table. Per the docs,
            // failures surface as ApiException or ApiValidationException, and nothing here catches
            // them, so they propagate to the caller.
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, statusCodeToTypeMap);
            // Bundles the raw HTTP response with the typed result so callers can read both.
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, result);
        }

        ///<summary>
        /// Get Purchase Eligibility
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="GetPurchaseEligibilityRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.PurchaseEligibilityResponse>> GetPurchaseEligibilityAsync(GetPurchaseEligibilityRequest request, Configuration operationConfiguration = null)
        {
            // Unlike GetOrderAsync, this table has 400, read as the shared
            // InitiatePaymentProviderOrder400Response type, and has no 404 or 503 entries.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.PurchaseEligibilityResponse) },
                { "400", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400Response) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            // Sent as POST, so ConstructBody's output is the payload here, unlike the GET methods.
            var response = await HttpClient.MakeRequestAsync(
                "POST",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // The success body is read as PurchaseEligibilityResponse, matching the 200 entry.
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.PurchaseEligibilityResponse>(response, statusCodeToTypeMap);
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.PurchaseEligibilityResponse>(response, result);
        }

        ///<summary>
        /// Initiate Payment Provider Order
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="InitiatePaymentProviderOrderRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> InitiatePaymentProviderOrderAsync(InitiatePaymentProviderOrderRequest request, Configuration operationConfiguration = null)
        {
            // The largest table in the client: 409 gets its own
            // InitiatePaymentProviderOrder409Response type, and 502 and 504 appear in no other
            // method.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse) },
                { "400", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400Response) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "404", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "409", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder409Response) },
                { "422", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "502", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "504", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            // POST, like GetPurchaseEligibilityAsync and RegisterLinkOutSessionAsync; the same
            // three-layer merge and timeout fallback apply.
            var response = await HttpClient.MakeRequestAsync(
                "POST",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // Reads the success body as OrderResponse, the same type GetOrderAsync and
            // UpdateOrderAsync use.
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, statusCodeToTypeMap);
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, result);
        }

        ///<summary>
        /// List Entitled
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="ListEntitledRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<List<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>>> ListEntitledAsync(ListEntitledRequest request, Configuration operationConfiguration = null)
        {
            // Here 200 maps to a List of OrderResponse rather than a single order, so several
            // orders come back in one body.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(List<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "404", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            var response = await HttpClient.MakeRequestAsync(
                "GET",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // This type argument must stay in step with the 200 entry's List type, or the typed
            // result and the table would disagree.
            var result = ResponseHandler.HandleAsyncResponse<List<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>>(response, statusCodeToTypeMap);
            return new Response<List<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>>(response, result);
        }

        ///<summary>
        /// List Payment Providers
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="ListPaymentProvidersRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.PaymentProvidersResponse>> ListPaymentProvidersAsync(ListPaymentProvidersRequest request, Configuration operationConfiguration = null)
        {
            // The smallest table: only 200, 401, 403, 500 and 503, with no 404 or 429 entries.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.PaymentProvidersResponse) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            var response = await HttpClient.MakeRequestAsync(
                "GET",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // The success body is read as PaymentProvidersResponse.
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.PaymentProvidersResponse>(response, statusCodeToTypeMap);
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.PaymentProvidersResponse>(response, result);
        }

        ///<summary>
        /// Lookup Overrides
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="LookupStoreOverridesRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<Dictionary<string, Dictionary<string, UnityEngine.Purchasing.PaymentProviderService.Models.StoreOverrideMatch>>>> LookupStoreOverridesAsync(LookupStoreOverridesRequest request, Configuration operationConfiguration = null)
        {
            // The success body is a string-keyed dictionary of string-keyed dictionaries of
            // StoreOverrideMatch; what each key level holds is set by the service, not here.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(Dictionary<string, Dictionary<string, UnityEngine.Purchasing.PaymentProviderService.Models.StoreOverrideMatch>>) },
                { "400", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400Response) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "404", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            var response = await HttpClient.MakeRequestAsync(
                "GET",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // The nested dictionary type appears three times in this method, in the table, here
            // and in the Response; all three must match.
            var result = ResponseHandler.HandleAsyncResponse<Dictionary<string, Dictionary<string, UnityEngine.Purchasing.PaymentProviderService.Models.StoreOverrideMatch>>>(response, statusCodeToTypeMap);
            return new Response<Dictionary<string, Dictionary<string, UnityEngine.Purchasing.PaymentProviderService.Models.StoreOverrideMatch>>>(response, result);
        }

        ///<summary>
        /// Register link out issuance and redemption session
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="RegisterLinkOutSessionRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.LinkOutSessionRegisterResponse>> RegisterLinkOutSessionAsync(RegisterLinkOutSessionRequest request, Configuration operationConfiguration = null)
        {
            // Shares the 400 and 422 entries with InitiatePaymentProviderOrderAsync but has no 404
            // entry.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.LinkOutSessionRegisterResponse) },
                { "400", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400Response) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "422", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            var response = await HttpClient.MakeRequestAsync(
                "POST",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            // The success body is read as LinkOutSessionRegisterResponse.
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.LinkOutSessionRegisterResponse>(response, statusCodeToTypeMap);
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.LinkOutSessionRegisterResponse>(response, result);
        }

        ///<summary>
        /// Update Order
        ///</summary>
        ///<remarks>
        /// &lt;Pre-Release&gt; This endpoint is still under active development. &lt;/Pre-Release&gt;
        ///</remarks>
        ///<param name="request">The <see cref="UpdateOrderRequest"/> object containing the required parameters.</param>
        ///<param name="operationConfiguration">The optional <see cref="Configuration"/> to override the current client configuration.</param>
        ///<returns>A <see cref="Response{T}"/>.</returns>
        ///<exception cref="ApiException">Api Exception</exception>
        ///<exception cref="ApiValidationException">Api Validation Error</exception>
        public async Task<Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>> UpdateOrderAsync(UpdateOrderRequest request, Configuration operationConfiguration = null)
        {
            // Here 409 is read as BasicErrorResponse, unlike InitiatePaymentProviderOrderAsync,
            // which gives 409 its own type.
            var statusCodeToTypeMap = new Dictionary<string, Type>
            {
                { "200", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse) },
                { "400", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400Response) },
                { "401", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "403", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "404", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "409", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "429", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "500", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
                { "503", typeof(UnityEngine.Purchasing.PaymentProviderService.Models.BasicErrorResponse) },
             };
            var mergedConfiguration = Configuration.MergeConfigurations(operationConfiguration, Configuration);
            // The only PATCH in the client; every other method uses GET or POST.
            var response = await HttpClient.MakeRequestAsync(
                "PATCH",
                request.ConstructUrl(mergedConfiguration.BasePath),
                request.ConstructBody(),
                request.ConstructHeaders(_accessToken, mergedConfiguration),
                 mergedConfiguration.RequestTimeout ?? _baseTimeout);
            var result = ResponseHandler.HandleAsyncResponse<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, statusCodeToTypeMap);
            return new Response<UnityEngine.Purchasing.PaymentProviderService.Models.OrderResponse>(response, result);
        }

    }
}
