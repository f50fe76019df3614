namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Settings for IDeserializable.GetAs. MissingMemberHandling is this namespace's enum;
    /// Error (the default) rejects JSON keys the target type does not have.
    /// </summary>
    internal class DeserializationSettings
    {
        public MissingMemberHandling MissingMemberHandling = MissingMemberHandling.Error;
    }
}
