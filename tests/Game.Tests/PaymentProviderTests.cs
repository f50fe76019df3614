/*
 * Exercises PaymentProviderApiClient end to end against a BillingStandIn served over HTTP, then
 * checks the request objects' URL, header, body and configuration rules without a server. xUnit
 * builds a new class instance for each test, so InitializeAsync starts a fresh BillingStandIn and
 * a client bound to its BaseUrl before every test, and DisposeAsync stops it afterwards. Orders
 * and entitlements therefore never carry over from one test to the next. The network tests unwrap
 * each call's Result and expect a failing status to surface as an ApiException that carries a
 * typed ErrorBody.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PaymentProviderExample;
using Unity.Services.Authentication.Internal;
using UnityEngine.Purchasing.PaymentProviderService.Apis.PaymentProvider;
using UnityEngine.Purchasing.PaymentProviderService.Http;
using UnityEngine.Purchasing.PaymentProviderService.Models;
using UnityEngine.Purchasing.PaymentProviderService.PaymentProvider;
using Xunit;
using UpdateOrderBody = UnityEngine.Purchasing.PaymentProviderService.Models.UpdateOrderRequest;
using UpdateOrderRequest = UnityEngine.Purchasing.PaymentProviderService.PaymentProvider.UpdateOrderRequest;

namespace Game.Tests
{
    /// <summary>The payment-provider library's calls against the billing stand-in, and the rules under them.</summary>
    public class PaymentProviderTests : IAsyncLifetime
    {
        /// <summary>
        /// A fixed IAccessToken for the client. A null AccessToken is how these tests model a
        /// caller without credentials: it gets no Authorization header and earns a 401.
        /// </summary>
        sealed class Token : IAccessToken
        {
            public Token(string accessToken) => AccessToken = accessToken;
            public string AccessToken { get; }
        }

        BillingStandIn billing;
        PaymentProviderApiClient client;
        /// <summary>
        /// The same player is used for every order, and its Identity is reused for the link-out
        /// session.
        /// </summary>
        readonly Player player = new Player("en-US", new PlayerIdentity(unityInstallationId: "install-1", sessionId: "s-1"), "player-1");

        public async Task InitializeAsync()
        {
            billing = await BillingStandIn.StartAsync();
            // Configuration's four arguments are base path, request timeout, retry count and extra
            // headers, as the merge test reads them back. Only the base path is set here, pointing
            // the client at this test's server.
            client = new PaymentProviderApiClient(new NetHttpClient(), new Token("player-1"), new Configuration(billing.BaseUrl, null, null, null));
        }

        public async Task DisposeAsync() => await billing.DisposeAsync();

        /// <summary>
        /// Places a USD order for a single catalog listing and returns the unwrapped OrderResponse.
        /// An error status propagates as the ApiException thrown by the call.
        /// </summary>
        async Task<OrderResponse> Order(string listing) => (await client.InitiatePaymentProviderOrderAsync(new InitiatePaymentProviderOrderRequest(
            new OrderRequest(player, "USD", catalogListingIds: new List<string> { listing })))).Result;

        [Fact]
        public async Task ListsProvidersAndEligibility()
        {
            var providers = (await client.ListPaymentProvidersAsync(new ListPaymentProvidersRequest())).Result;
            Assert.NotEmpty(providers.Providers);

            var eligibility = (await client.GetPurchaseEligibilityAsync(new GetPurchaseEligibilityRequest(
                new PurchaseEligibilityRequest(new List<string> { "starter-pack", "no-such-listing" })))).Result;
            // The unknown listing is expected only in Failures and never in Listings.
            Assert.True(eligibility.Listings.Single(l => l.CatalogListingId == "starter-pack").Eligible);
            Assert.Equal("no-such-listing", eligibility.Failures.Single().CatalogListingId);
        }

        [Fact]
        public async Task OrderIsCreatedFetchedUpdatedAndOnlyPaidOnesAreEntitled()
        {
            var order = await Order("gems-100");
            Assert.Equal("created", order.Status);
            // The id is passed as text, and the fetched order must carry the same id.
            var fetched = (await client.GetOrderAsync(new GetOrderRequest(order.Id.ToString()))).Result;
            Assert.Equal(order.Id, fetched.Id);
            // An order that is only created grants no entitlement.
            Assert.Empty((await client.ListEntitledAsync(new ListEntitledRequest())).Result);

            // UpdateOrderRequest is the request wrapper and UpdateOrderBody is the JSON model.
            // Both are aliased at the top because two imported namespaces each define a type with
            // that name.
            var cancelled = (await client.UpdateOrderAsync(new UpdateOrderRequest(order.Id.ToString(),
                new UpdateOrderBody(UpdateOrderBody.StatusOptions.Cancelled)))).Result;
            Assert.Equal("cancelled", cancelled.Status);

            var paid = await Order("gems-100");
            // MarkPaid changes the order inside the billing server directly. Exactly one
            // entitlement must follow, so the cancelled first order does not count.
            Assert.True(billing.MarkPaid(paid.Id));
            Assert.Single((await client.ListEntitledAsync(new ListEntitledRequest())).Result);
        }

        [Fact]
        public async Task LooksUpStoreOverridesAndRegistersLinkOut()
        {
            var overrides = (await client.LookupStoreOverridesAsync(new LookupStoreOverridesRequest(new List<string> { "starter.pack", "unknown.sku" }))).Result;
            // Overrides come back grouped by store. The known SKU must appear in some store's map
            // and the unknown SKU in none.
            Assert.Contains(overrides.Values, store => store.ContainsKey("starter.pack"));
            Assert.DoesNotContain(overrides.Values, store => store.ContainsKey("unknown.sku"));

            var linkOut = (await client.RegisterLinkOutSessionAsync(new RegisterLinkOutSessionRequest(
                new LinkOutSessionRegisterRequest(player.Identity, new DeviceInfo("Android", "Android 14"))))).Result;
            Assert.False(string.IsNullOrEmpty(linkOut.LinkOutSessionId.ToString()));
        }

        [Fact]
        public async Task ErrorStatusesComeBackAsTheirModels()
        {
            // The first starter-pack order uses up that listing's limit, so the identical second
            // order is refused with 409; the order of these two calls matters.
            await Order("starter-pack");
            var limit = await Assert.ThrowsAsync<ApiException>(() => Order("starter-pack"));
            Assert.Equal(409, limit.StatusCode);
            Assert.IsType<InitiatePaymentProviderOrder409Response>(limit.ErrorBody);

            var invalid = await Assert.ThrowsAsync<ApiException>(() => client.InitiatePaymentProviderOrderAsync(
                new InitiatePaymentProviderOrderRequest(new OrderRequest(player, "USD"))));
            Assert.IsType<InitiatePaymentProviderOrder400Response>(invalid.ErrorBody);

            // This client talks to the same server but has a null token, so its requests carry no
            // Authorization header.
            var anonymous = new PaymentProviderApiClient(new NetHttpClient(), new Token(null), new Configuration(billing.BaseUrl, null, null, null));
            var unauthorized = await Assert.ThrowsAsync<ApiException>(() => anonymous.ListPaymentProvidersAsync(new ListPaymentProvidersRequest()));
            Assert.Equal(401, unauthorized.StatusCode);
            Assert.IsType<BasicErrorResponse>(unauthorized.ErrorBody);
        }

        [Fact]
        public void MergedConfigurationTakesTheFirstWhereItIsSet()
        {
            var merged = Configuration.MergeConfigurations(
                new Configuration(null, 5, null, new Dictionary<string, string> { ["a"] = "1" }),
                new Configuration("http://x", 10, 4, new Dictionary<string, string> { ["a"] = "0", ["b"] = "2" }));
            Assert.Equal(("http://x", 5, 4), (merged.BasePath, merged.RequestTimeout.Value, merged.NumberOfRetries.Value));
            // Headers merge key by key under the same rule: a=1 from the first overrides a=0, and
            // b=2 comes only from the second.
            Assert.Equal("a=1,b=2", string.Join(",", merged.Headers.OrderBy(h => h.Key).Select(h => h.Key + "=" + h.Value)));
        }

        [Fact]
        public void UrlsEscapePathAndQueryValues()
        {
            // Each list value becomes its own repeated skus parameter, with a space escaped to %20
            // and & to %26; the base's trailing slash is not doubled.
            Assert.Equal("http://h/base/v1/store-overrides?skus=a%20b&skus=c%26d",
                new LookupStoreOverridesRequest(new List<string> { "a b", "c&d" }).ConstructUrl("http://h/base/"));
            // A slash inside the id is escaped to %2F so it stays one path segment, and a base
            // without a trailing slash still gets one before v1.
            Assert.Equal("http://h/v1/orders/x%2Fy", new GetOrderRequest("x/y").ConstructUrl("http://h"));
        }

        [Fact]
        public void HeadersCarryTheTokenOnlyWhenThereIsOne()
        {
            var update = new UpdateOrderRequest("o", new UpdateOrderBody(UpdateOrderBody.StatusOptions.Revoked));
            var headers = update.ConstructHeaders(new Token("tok"), new Configuration(null, null, null, new Dictionary<string, string> { ["X-Extra"] = "1" }));
            // A request with a body carries the bearer token, a JSON content type and every header
            // from the configuration.
            Assert.Equal("Bearer tok", headers["Authorization"]);
            Assert.Equal("application/json", headers["Content-Type"]);
            Assert.Equal("1", headers["X-Extra"]);
            // The status option serializes as its lowercase name.
            Assert.Equal("{\"status\":\"revoked\"}", Encoding.UTF8.GetString(update.ConstructBody()));

            var get = new ListEntitledRequest();
            // A body-less request with no token sends only Accept, and ConstructHeaders also works
            // without a configuration argument.
            Assert.Equal(new[] { "Accept" }, get.ConstructHeaders(new Token(null)).Keys.ToArray());
            Assert.Null(get.ConstructBody());
        }
    }
}
