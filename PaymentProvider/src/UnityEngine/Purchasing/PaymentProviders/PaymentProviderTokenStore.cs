namespace UnityEngine.Purchasing.PaymentProviders
{
    /// <summary>
    /// Enumerates the available payment provider stores.
    /// </summary>
    public enum PaymentProviderTokenStore
    {
        /// <summary>
        /// The payment provider is Apple App Store / Store Kit.
        /// </summary>
        Apple,
        /// <summary>
        /// The payment provider is the Google Play Billing Library.
        /// </summary>
        Google
    }
}
