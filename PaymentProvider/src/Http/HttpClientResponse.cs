using System.Collections.Generic;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// The raw reply of one request. IsHttpError is set for a status of 400 or more;
    /// IsNetworkError when no reply came (refused, timed out), and then StatusCode is 0.
    /// </summary>
    internal class HttpClientResponse
    {
        public HttpClientResponse(Dictionary<string, string> headers, long statusCode, bool isHttpError, bool isNetworkError, byte[] data, string errorMessage)
        {
            Headers = headers;
            StatusCode = statusCode;
            IsHttpError = isHttpError;
            IsNetworkError = isNetworkError;
            Data = data;
            ErrorMessage = errorMessage;
        }

        public Dictionary<string, string> Headers { get; }
        public long StatusCode { get; }
        public bool IsHttpError { get; }
        public bool IsNetworkError { get; }
        public byte[] Data { get; }
        public string ErrorMessage { get; }
    }
}
