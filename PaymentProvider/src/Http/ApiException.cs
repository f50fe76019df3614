using System;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Thrown by ResponseHandler when a call does not give its success body: an error status, a
    /// status the operation does not map, a network error or a body that does not parse.
    /// ErrorBody holds the error model the operation maps to that status (BasicErrorResponse,
    /// InitiatePaymentProviderOrder400Response, InitiatePaymentProviderOrder409Response), or null.
    /// </summary>
    internal class ApiException : Exception
    {
        public ApiException(string message, HttpClientResponse response, object errorBody = null, Exception innerException = null)
            : base(message, innerException)
        {
            Response = response;
            ErrorBody = errorBody;
        }

        public HttpClientResponse Response { get; }
        public long StatusCode => Response?.StatusCode ?? 0;
        public object ErrorBody { get; }
    }
}
