using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// An abstract definition of a HTTP client.
    /// </summary>
    /// <remarks>
    /// The client should be used to send HTTP calls and fetch their results.
    /// </remarks>
    internal interface IHttpClient
    {
        /// <summary>
        /// Make an async HTTP request with the given method, URL, body, headers and request timeout
        /// </summary>
        /// <param name="method">The method to be used for the request (eg. GET, POST, PUT, DELETE)</param>
        /// <param name="url">A complete URL (including query parameters) for the request</param>
        /// <param name="body">A byte[] data body for the request</param>
        /// <param name="headers">A key-value store of headers to be sent as part of the request</param>
        /// <param name="requestTimeout">Time period (in seconds) in which the request will time out</param>
        /// <returns>A <see cref="HttpClientResponse"/>
        /// to be resolved after the request has returned from the server</returns>
        Task<HttpClientResponse> MakeRequestAsync(string method, string url, byte[] body, Dictionary<string, string> headers, int requestTimeout);

        /// <summary>
        /// Multipart form variant of the byte[] overload above. requestTimeout is likewise in
        /// seconds, and boundary is optional with a default of null.
        /// </summary>
        Task<HttpClientResponse> MakeRequestAsync(string method, string url, List<IMultipartFormSection> body, Dictionary<string, string> headers, int requestTimeout, string boundary = null);
    }
}
