using System.Collections.Generic;
using UnityEngine.Purchasing.PaymentProviderService.Http;

namespace UnityEngine.Purchasing.PaymentProviderService.PaymentProvider
{
    /// <summary>
    /// The typed body of a successful call, with the status and headers of its raw reply.
    /// </summary>
    internal class Response<T>
    {
        public Response(HttpClientResponse response, T result)
        {
            Headers = response.Headers;
            Status = response.StatusCode;
            Result = result;
        }

        public Dictionary<string, string> Headers { get; }
        public long Status { get; }
        public T Result { get; }
    }
}
