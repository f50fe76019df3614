// Example for the payment-provider library (PaymentProvider), run against the billing stand-in (BillingStandIn.cs,
// not the service's code) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication.Internal;
using UnityEngine.Purchasing.PaymentProviderService.Apis.PaymentProvider;
using UnityEngine.Purchasing.PaymentProviderService.Http;
using UnityEngine.Purchasing.PaymentProviderService.Models;
using UnityEngine.Purchasing.PaymentProviderService.PaymentProvider;
using UpdateOrderBody = UnityEngine.Purchasing.PaymentProviderService.Models.UpdateOrderRequest;
using UpdateOrderRequest = UnityEngine.Purchasing.PaymentProviderService.PaymentProvider.UpdateOrderRequest;

namespace PaymentProviderExample
{
    /// <summary>
    /// Runs the payment client's eight calls and three error cases against the billing stand-in,
    /// one printed line each.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The token string becomes the owner at the server, so every order below belongs to
        /// "player-1".
        /// </summary>
        sealed class Token : IAccessToken
        {
            public Token(string accessToken) => AccessToken = accessToken;
            public string AccessToken { get; }
        }

        static async Task Main()
        {
            // await using stops the server when Main ends, also when a call throws.
            await using var billing = await BillingStandIn.StartAsync();
            Console.WriteLine($"Billing stand-in: {billing.BaseUrl}");
            // The base URL is known only after StartAsync has bound a port.
            var configuration = new Configuration(billing.BaseUrl, null, null, null);
            var client = new PaymentProviderApiClient(new NetHttpClient(), new Token("player-1"), configuration);
            var player = new Player("en-US", new PlayerIdentity(unityInstallationId: "install-1", sessionId: "session-1"), "player-1");

            var providers = (await client.ListPaymentProvidersAsync(new ListPaymentProvidersRequest())).Result;
            Console.WriteLine($"ListPaymentProviders: providers={string.Join(",", providers.Providers)} popup={providers.PaymentOptionsPopupEnabled} testMode={providers.TestMode}");

            // No orders exist yet, so starter-pack is eligible with 1 remaining. gems-100 has no
            // limit, so the server sends no remaining and the line shows only eligible.
            // no-such-listing comes back under failures as listing_not_found.
            var eligibility = (await client.GetPurchaseEligibilityAsync(new GetPurchaseEligibilityRequest(
                new PurchaseEligibilityRequest(new List<string> { "starter-pack", "gems-100", "no-such-listing" })))).Result;
            Console.WriteLine("GetPurchaseEligibility: "
                + string.Join(" ", eligibility.Listings.Select(l => $"{l.CatalogListingId}=eligible:{l.Eligible}" + (l.Remaining > 0 ? $",remaining:{l.Remaining}" : "")))
                + " failures: " + string.Join(" ", eligibility.Failures.Select(f => $"{f.CatalogListingId}={f.Reason}")));

            // The order is created unpaid; its UI mode defaults to hosted, so the reply carries a
            // checkout url.
            var order = (await client.InitiatePaymentProviderOrderAsync(new InitiatePaymentProviderOrderRequest(
                new OrderRequest(player, "USD", catalogListingIds: new List<string> { "starter-pack" }, customReferenceId: "example-1")))).Result;
            Console.WriteLine($"InitiatePaymentProviderOrder: id={order.Id} status={order.Status} items={string.Join(",", order.LineItems.Select(i => i.Sku))} url={order.Url}");

            var fetched = (await client.GetOrderAsync(new GetOrderRequest(order.Id.ToString()))).Result;
            Console.WriteLine($"GetOrder: id={fetched.Id} status={fetched.Status} customReferenceId={fetched.CustomReferenceId}");

            // Must run before the cancel below: the first starter-pack order is still created and
            // counts toward the limit of 1, so this one gets 409. After the cancel it would
            // succeed.
            await Expect("InitiatePaymentProviderOrder again (409 purchase limit)", () => client.InitiatePaymentProviderOrderAsync(
                new InitiatePaymentProviderOrderRequest(new OrderRequest(player, "USD", catalogListingIds: new List<string> { "starter-pack" }))));

            // Cancelling works only because the order was never paid, and it frees the purchase
            // limit.
            var updated = (await client.UpdateOrderAsync(new UpdateOrderRequest(order.Id.ToString(), new UpdateOrderBody(UpdateOrderBody.StatusOptions.Cancelled)))).Result;
            Console.WriteLine($"UpdateOrder: id={updated.Id} status={updated.Status}");

            // Prints 0, since the only order was cancelled and none was paid.
            var entitled = (await client.ListEntitledAsync(new ListEntitledRequest())).Result;
            Console.WriteLine($"ListEntitled: {entitled.Count} entitled order(s)");

            var overrides = (await client.LookupStoreOverridesAsync(new LookupStoreOverridesRequest(new List<string> { "com.example.gems100", "starter.pack", "unknown.sku" }))).Result;
            Console.WriteLine("LookupStoreOverrides: " + string.Join(" ", overrides.SelectMany(store =>
                store.Value.Select(m => $"{store.Key}:{m.Key}->{m.Value.USku}({m.Value.Type})"))));

            // The session id is printed only; no order below uses it.
            var linkOut = (await client.RegisterLinkOutSessionAsync(new RegisterLinkOutSessionRequest(
                new LinkOutSessionRegisterRequest(player.Identity, new DeviceInfo("Android", "Android 14"))))).Result;
            Console.WriteLine($"RegisterLinkOutSession: linkOutSessionId={linkOut.LinkOutSessionId}");

            // With neither listing ids nor SKUs, the server answers 400 with code 40001.
            await Expect("InitiatePaymentProviderOrder without SKUs (400)", () => client.InitiatePaymentProviderOrderAsync(
                new InitiatePaymentProviderOrderRequest(new OrderRequest(player, "USD"))));

            var anonymous = new PaymentProviderApiClient(new NetHttpClient(), new Token(null), configuration);
            // The server answers 401 to any request without a non-empty bearer token.
            await Expect("ListPaymentProviders without a token (401)", () => anonymous.ListPaymentProvidersAsync(new ListPaymentProvidersRequest()));
        }

        /// <summary>
        /// Only ApiException is caught; any other exception ends Main.
        /// </summary>
        static async Task Expect<T>(string label, Func<Task<Response<T>>> call)
        {
            try
            {
                await call();
                Console.WriteLine($"{label}: unexpected success");
            }
            catch (ApiException e)
            {
                // Arms are tried in order by the runtime type of ErrorBody; a null body matches no
                // type pattern and falls to the discard.
                var body = e.ErrorBody switch
                {
                    InitiatePaymentProviderOrder400Response b => $"InitiatePaymentProviderOrder400Response {b.Code} {b.Type}: {b.Detail}",
                    BasicErrorResponse b => $"BasicErrorResponse {b.Code} {b.Type}: {b.Detail}",
                    InitiatePaymentProviderOrder409Response b => $"InitiatePaymentProviderOrder409Response {b.AsPurchaseLimitReachedErrorResponse().Code} {b.AsPurchaseLimitReachedErrorResponse().Type}: {b.AsPurchaseLimitReachedErrorResponse().Detail}",
                    _ => "no error body",
                };
                Console.WriteLine($"{label}: ApiException {e.StatusCode} {body}");
            }
        }
    }
}
