namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Base of the API clients: holds the HTTP client every operation sends through.
    /// </summary>
    internal abstract class BaseApiClient
    {
        protected readonly IHttpClient HttpClient;

        public BaseApiClient(IHttpClient httpClient)
        {
            HttpClient = httpClient;
        }
    }
}
