// Stand-in for the payment-provider billing service (not its code): the eight paths the PaymentProvider
// client calls, answered on 127.0.0.1 from each request and the orders stored here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PaymentProviderExample
{
    /// <summary>
    /// In-process billing stand-in on a free port of 127.0.0.1. The player is the bearer token
    /// (none gives 401). An order starts "created", i.e. unpaid; only MarkPaid, which only tests
    /// call, makes it "paid", and only paid or fulfilled orders are entitled. A listing with a
    /// purchase limit counts the player's created, paid and fulfilled orders (409 when reached).
    /// </summary>
    internal sealed class BillingStandIn : IAsyncDisposable
    {
        sealed class Listing
        {
            public string Id, Sku, ProductType;
            public int? Limit;
            public Dictionary<string, string> StoreSkus;
        }

        sealed class Order
        {
            public Guid Id;
            public string Owner, PlayerId, Status, PaymentProvider, UiMode, CustomReferenceId;
            public List<Listing> Items;
            public JsonNode Metadata;
            public DateTime CreatedAt, UpdatedAt;
            public DateTime? FulfilledAt, RevokedAt;
        }

        /// <summary>
        /// Items of an order hold these same instances, and Held matches them by reference through
        /// List.Contains, so every order must take its listings from this array. A null Limit means
        /// no purchase limit, and StoreSkus maps a store key to that store's SKU for
        /// StoreOverrides.
        /// </summary>
        static readonly Listing[] k_Catalog =
        {
            new Listing { Id = "gems-100", Sku = "gems_100", ProductType = "consumable", StoreSkus = new Dictionary<string, string> { ["apple"] = "com.example.gems100", ["google"] = "gems.100" } },
            new Listing { Id = "starter-pack", Sku = "starter_pack", ProductType = "nonConsumable", Limit = 1, StoreSkus = new Dictionary<string, string> { ["apple"] = "com.example.starter", ["google"] = "starter.pack" } },
        };

        /// <summary>
        /// Guards m_Orders and m_LinkOuts, which concurrent requests and test calls to MarkPaid
        /// share; every member that reads or writes them takes it.
        /// </summary>
        readonly object m_Lock = new object();
        readonly Dictionary<Guid, Order> m_Orders = new Dictionary<Guid, Order>();
        /// <summary>
        /// Maps a link-out session id to the bearer token that registered it. Initiate accepts a
        /// session only for the same token, and entries are never removed, so a session can be
        /// reused.
        /// </summary>
        readonly Dictionary<Guid, string> m_LinkOuts = new Dictionary<Guid, string>();
        readonly WebApplication m_App;

        public string BaseUrl { get; private set; }

        public static async Task<BillingStandIn> StartAsync()
        {
            var standIn = new BillingStandIn();
            // BaseUrl is only known once the app has started, because the port is chosen at bind
            // time; OrderJson builds checkout URLs from it.
            await standIn.m_App.StartAsync();
            standIn.BaseUrl = standIn.m_App.Urls.First();
            return standIn;
        }

        /// <summary>
        /// Test-only: the payment a real provider would report. Turns a created order paid.
        /// </summary>
        public bool MarkPaid(Guid orderId)
        {
            lock (m_Lock)
            {
                // Only a "created" order turns paid: an unknown id, a second call, or a cancelled,
                // fulfilled or revoked order gives false and changes nothing.
                if (!m_Orders.TryGetValue(orderId, out var order) || order.Status != "created")
                {
                    return false;
                }
                order.Status = "paid";
                order.UpdatedAt = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Stopping the app drops all orders and link-out sessions, which live only in this object.
        /// </summary>
        public ValueTask DisposeAsync() => m_App.DisposeAsync();

        BillingStandIn()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the operating system pick a free port; Urls then reports the one
            // actually bound.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Null members are left out of every JSON reply, so an embedded order has no url and
            // an unlimited listing no remaining.
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
            m_App = builder.Build();
            // Runs before any endpoint, so every path, even one with no endpoint, needs a token.
            m_App.Use(async (context, next) =>
            {
                var auth = context.Request.Headers.Authorization.ToString();
                // "Bearer " is 7 characters, so a header of exactly that has an empty token and is
                // refused; the match is case-sensitive. Owner relies on this check, because it
                // cuts off the first 7 characters without testing them.
                if (!auth.StartsWith("Bearer ") || auth.Length == 7)
                {
                    // Codes are the HTTP status with a two-digit suffix: 401 gives 40101, 400
                    // gives 40001, 409 gives 40901 or 40902.
                    await Problem(401, 40101, "problems/unauthorized", "Unauthorized", "A bearer token is required.").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });
            m_App.MapGet("/v1/payment-providers", () =>
                Results.Json(new { providers = new[] { "standin" }, paymentOptionsPopupEnabled = false, testMode = true }));
            m_App.MapPost("/v1/purchase-eligibility", (HttpContext context, JsonObject body) => Eligibility(Owner(context), body));
            m_App.MapPost("/v1/orders", (HttpContext context, JsonObject body) => Initiate(Owner(context), body));
            m_App.MapGet("/v1/orders/entitled", (HttpContext context) => Entitled(Owner(context)));
            m_App.MapGet("/v1/orders/{orderId}", (HttpContext context, string orderId) => GetOrder(Owner(context), orderId));
            m_App.MapMethods("/v1/orders/{orderId}", new[] { "PATCH" }, (HttpContext context, string orderId, JsonObject body) => Update(Owner(context), orderId, body));
            // Repeated skus query parameters each add one entry; with none the list is empty and
            // StoreOverrides answers 400.
            m_App.MapGet("/v1/store-overrides", (HttpContext context) => StoreOverrides(context.Request.Query["skus"].ToList()));
            m_App.MapPost("/v1/orders/link-outs", (HttpContext context, JsonObject body) => RegisterLinkOut(Owner(context), body));
        }

        IResult Eligibility(string owner, JsonObject body)
        {
            // Strings drops entries that are not JSON strings, so an array of only numbers counts
            // as missing.
            var ids = Strings(body?["catalogListingIds"]);
            if (ids.Count == 0)
            {
                return Problem(400, 40001, "problems/validation", "Bad Request", "catalogListingIds is required.");
            }
            lock (m_Lock)
            {
                var listings = new List<object>();
                var failures = new List<object>();
                foreach (var id in ids)
                {
                    var listing = k_Catalog.FirstOrDefault(l => l.Id == id);
                    if (listing == null)
                    {
                        failures.Add(new { catalogListingId = id, reason = "listing_not_found" });
                        continue;
                    }
                    // Lifted int arithmetic: with no Limit, remaining is null and the listing is
                    // eligible. For starter-pack (Limit 1), no orders give 1 and eligible, and one
                    // created order gives 0 and not eligible.
                    var remaining = listing.Limit - Held(owner, listing);
                    listings.Add(new { catalogListingId = id, eligible = remaining == null || remaining > 0, remaining });
                }
                return Results.Json(new { listings, failures });
            }
        }

        IResult Initiate(string owner, JsonObject body)
        {
            // Listing ids come first, then SKUs, each paired with its catalog entry or null;
            // duplicates are kept, so one order can hold a listing twice.
            var wanted = Strings(body?["catalogListingIds"]).Select(id => (id, listing: k_Catalog.FirstOrDefault(l => l.Id == id)))
                .Concat(Strings(body?["skus"]).Select(sku => (id: sku, listing: k_Catalog.FirstOrDefault(l => l.Sku == sku)))).ToList();
            var player = body?["player"] as JsonObject;
            // The checks run in this order: 400 for missing fields, 404 for an unknown listing,
            // 422 for a bad link-out, 409 for a limit. body cannot be null past here, because
            // player came from it.
            if (player == null || string.IsNullOrEmpty(Str(body["currency"])) || wanted.Count == 0)
            {
                return Problem(400, 40001, "problems/validation", "Bad Request", "player, currency and skus or catalogListingIds are required.");
            }
            var unknown = wanted.FirstOrDefault(w => w.listing == null);
            // With all listings found, FirstOrDefault gives the default tuple, whose id is null; a
            // real miss always has an id, since Strings drops nulls.
            if (unknown.id != null)
            {
                return Problem(404, 40401, "problems/not-found", "Not Found", $"No listing or SKU '{unknown.id}'.");
            }
            lock (m_Lock)
            {
                var linkOut = Str(body["linkOutSessionId"]);
                // linkOutSessionId is optional, but when given it must parse as a Guid, be
                // registered, and belong to the same owner.
                if (linkOut != null && !(Guid.TryParse(linkOut, out var linkOutId) && m_LinkOuts.TryGetValue(linkOutId, out var linkOutOwner) && linkOutOwner == owner))
                {
                    return Problem(422, 42201, "problems/unprocessable", "Unprocessable Entity", $"No link-out session '{linkOut}'.");
                }
                // Held counts unpaid orders too, so a first starter-pack order that is only
                // created already blocks a second with 409, until it is cancelled.
                var limited = wanted.Select(w => w.listing).FirstOrDefault(l => l.Limit != null && Held(owner, l) >= l.Limit);
                if (limited != null)
                {
                    return Problem(409, 40901, "problems/purchase-limit-reached", "Purchase limit reached", $"Listing '{limited.Id}' allows {limited.Limit} purchase(s).");
                }
                var now = DateTime.UtcNow;
                // Metadata is deep-cloned because a JsonNode can belong to only one parent; the
                // stored order then keeps no part of the request's tree.
                var order = new Order
                {
                    Id = Guid.NewGuid(), Owner = owner, PlayerId = Str(player["playerId"]), Status = "created",
                    PaymentProvider = Str(body["paymentProvider"]) ?? "standin", UiMode = Str(body["uiMode"]) ?? "hosted",
                    CustomReferenceId = Str(body["customReferenceId"]), Items = wanted.Select(w => w.listing).ToList(),
                    Metadata = body["metadata"]?.DeepClone(), CreatedAt = now, UpdatedAt = now,
                };
                m_Orders[order.Id] = order;
                return Results.Json(OrderJson(order));
            }
        }

        IResult Entitled(string owner)
        {
            lock (m_Lock)
            {
                return Results.Json(m_Orders.Values.Where(o => o.Owner == owner && Paid(o)).Select(OrderJson).ToList());
            }
        }

        IResult GetOrder(string owner, string orderId)
        {
            lock (m_Lock)
            {
                // A malformed id, an unknown id and another owner's order all give the same 404.
                var order = Find(owner, orderId);
                return order == null ? NotFound(orderId) : Results.Json(OrderJson(order));
            }
        }

        IResult Update(string owner, string orderId, JsonObject body)
        {
            var status = Str(body?["status"]);
            // Only these three targets may be set through PATCH; "paid" comes only from MarkPaid.
            if (status != "fulfilled" && status != "cancelled" && status != "revoked")
            {
                return Problem(400, 40001, "problems/validation", "Bad Request", "status must be fulfilled, cancelled or revoked.");
            }
            lock (m_Lock)
            {
                var order = Find(owner, orderId);
                if (order == null)
                {
                    return NotFound(orderId);
                }
                // Only a paid order can be fulfilled or revoked; only an unpaid one cancelled.
                var allowed = status == "cancelled" ? order.Status == "created"
                    : status == "fulfilled" ? order.Status == "paid"
                    : Paid(order);
                // Repeating a status also conflicts: a cancelled order cannot be cancelled again,
                // and a fulfilled one not fulfilled again.
                if (!allowed)
                {
                    return Problem(409, 40902, "problems/conflict", "Conflict", $"Order is {order.Status}; it cannot become {status}.");
                }
                order.Status = status;
                order.UpdatedAt = DateTime.UtcNow;
                // FulfilledAt and RevokedAt take the same stamp as UpdatedAt.
                if (status == "fulfilled") order.FulfilledAt = order.UpdatedAt;
                if (status == "revoked") order.RevokedAt = order.UpdatedAt;
                return Results.Json(OrderJson(order));
            }
        }

        /// <summary>
        /// Takes no lock, because it reads only the fixed catalog.
        /// </summary>
        static IResult StoreOverrides(List<string> skus)
        {
            if (skus.Count == 0)
            {
                return Problem(400, 40001, "problems/validation", "Bad Request", "skus is required.");
            }
            // { store: { storeSku: { uSku, type } } } for each requested store SKU some listing overrides.
            var result = new Dictionary<string, Dictionary<string, object>>();
            foreach (var listing in k_Catalog)
            {
                // Matches by the store SKU value in any store. Asking for "com.example.gems100",
                // "starter.pack" and "unknown.sku" gives two stores with one entry each, and the
                // unknown SKU adds nothing.
                foreach (var store in listing.StoreSkus.Where(s => skus.Contains(s.Value)))
                {
                    if (!result.TryGetValue(store.Key, out var matches))
                    {
                        result[store.Key] = matches = new Dictionary<string, object>();
                    }
                    matches[store.Value] = new { uSku = listing.Sku, type = "override" };
                }
            }
            return Results.Json(result);
        }

        IResult RegisterLinkOut(string owner, JsonObject body)
        {
            // Only checks that identity is an object; its contents and any other fields are
            // ignored.
            if (!(body?["identity"] is JsonObject))
            {
                return Problem(400, 40001, "problems/validation", "Bad Request", "identity is required.");
            }
            lock (m_Lock)
            {
                var id = Guid.NewGuid();
                m_LinkOuts[id] = owner;
                return Results.Json(new { linkOutSessionId = id });
            }
        }

        /// <summary>
        /// Counts orders, not line items: an order listing starter-pack twice adds 1.
        /// </summary>
        int Held(string owner, Listing listing) =>
            m_Orders.Values.Count(o => o.Owner == owner && o.Items.Contains(listing) && (o.Status == "created" || Paid(o)));

        /// <summary>Paid or fulfilled: the orders that are entitled.</summary>
        static bool Paid(Order o) => o.Status == "paid" || o.Status == "fulfilled";

        Order Find(string owner, string orderId) =>
            Guid.TryParse(orderId, out var id) && m_Orders.TryGetValue(id, out var order) && order.Owner == owner ? order : null;

        /// <summary>
        /// A hosted order gets a checkout URL under BaseUrl, and an embedded one gets embeddedInfo
        /// from its id in N format (32 hex digits, no hyphens) instead; the null side is left out
        /// of the JSON.
        /// </summary>
        object OrderJson(Order o) => new
        {
            id = o.Id, status = o.Status, createdAt = o.CreatedAt, updatedAt = o.UpdatedAt, playerId = o.PlayerId,
            paymentProvider = o.PaymentProvider, uiMode = o.UiMode,
            url = o.UiMode == "embedded" ? null : $"{BaseUrl}/checkout/{o.Id}",
            embeddedInfo = o.UiMode == "embedded" ? new { clientSecret = "secret_" + o.Id.ToString("N") } : null,
            lineItems = o.Items.Select(l => new { sku = l.Sku, catalogListingId = l.Id, productType = l.ProductType }).ToList(),
            fulfilledAt = o.FulfilledAt, revokedAt = o.RevokedAt, customReferenceId = o.CustomReferenceId, metadata = o.Metadata,
        };

        static string Owner(HttpContext context) => context.Request.Headers.Authorization.ToString().Substring("Bearer ".Length);

        static IResult NotFound(string orderId) => Problem(404, 40401, "problems/not-found", "Not Found", $"No order '{orderId}'.");

        /// <summary>
        /// The status goes both into the body and onto the HTTP reply.
        /// </summary>
        static IResult Problem(int status, int code, string type, string title, string detail) =>
            Results.Json(new { type, title, status, code, detail }, statusCode: status);

        /// <summary>
        /// Only JSON strings count: a number, bool, object or null gives null, so "currency": 5 is
        /// treated as missing.
        /// </summary>
        static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

        static List<string> Strings(JsonNode node) =>
            node is JsonArray array ? array.Select(Str).Where(s => s != null).ToList() : new List<string>();
    }
}
