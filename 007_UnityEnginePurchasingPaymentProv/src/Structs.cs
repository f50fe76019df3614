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
        /// Price in millionths of the currency unit. For example, 990000 means 0.99, and
        /// priceString holds the already formatted text.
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
}
