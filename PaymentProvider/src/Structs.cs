/*
 * Plain data carriers for priced products, catalog entries with per-store SKU overrides, and
 * orders with their line items, plus enums for product type and order status. ProductData,
 * CatalogProductData and CatalogStoreOverride are marked Serializable; OrderData and LineItem are
 * not. Being structs, they are copied by value when assigned or passed.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing.PaymentProviderService
{
    [Serializable]
    struct ProductData
    {
        public string catalogListingId;
        public string unitySku;
        public string title;
        public string description;
        public string currency;
        /// <summary>
        /// A whole-number price kept beside priceString; nothing here keeps the two in step.
        /// </summary>
        public long priceInMicros;
        public string priceString;
        public string language;
    }

    [Serializable]
    struct CatalogProductData
    {
        public string catalogListingId;
        public string unitySku;
        public CatalogProductType productType;
        /// <summary>
        /// Can be null, since a default struct leaves reference fields null.
        /// </summary>
        public List<CatalogStoreOverride> storeOverrides;
    }

    [Serializable]
    struct CatalogStoreOverride
    {
        public string storeName;
        public string skuOverride;
    }

    enum CatalogProductType
    {
        Consumable,
        NonConsumable,
        Subscription,
        Unknown
    }

    struct OrderData
    {
        public Guid id;
        public Guid projectId;
        public Guid environmentId;
        public string playerId;
        public string paymentProvider;
        public string paymentProviderResourceId;
        public string paymentProviderUrl;
        public IReadOnlyList<LineItem> lineItems;
        public OrderStatus status;
        /// <summary>
        /// Nullable, unlike createdAt and updatedAt, so an order can lack these times.
        /// </summary>
        public DateTime? fulfilledAt;
        public DateTime? revokedAt;
        public string customReferenceId;
        public Dictionary<string, string> metadata;
        public string url;
        public DateTime createdAt;
        public DateTime updatedAt;
    }

    struct LineItem
    {
        public string unitySku;
        public string catalogListingId;
        /// <summary>
        /// Kept as a string here, not as CatalogProductType.
        /// </summary>
        public string productType;
    }

    enum OrderStatus
    {
        Created,
        Cancelled,
        Paid,
        Fulfilled,
        Failed,
        Revoked,
        Unknown
    }
}
