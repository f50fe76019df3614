namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Defines the type of token the external purchase service is expected to return.
    /// The type determines the purchase workflow that should be used to resolve the user entitlement.
    /// </summary>
    public enum ExternalPurchaseTokenType
    {
        /// <summary>
        /// The token is the result of interacting with the billing provider for Acquisition.
        /// Use the Acquisition PurchaseAPI for validation and purchase resolution.
        /// This is the default option when the ExternalPurchaseTokenType is not specified.
        /// </summary>
        Acquisition,
        /// <summary>
        /// The token is the result of interacting with the billing provider for Services.
        /// Use the PaymentProviders PaymentProviderAPI for validation and purchase resolution.
        /// </summary>
        Services,
        /// <summary>
        /// The token is the result of interacting with the billing provider from a user gaining Entitlements.
        /// </summary>
        LinkOut
    }


}
