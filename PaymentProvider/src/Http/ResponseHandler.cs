using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// Turns a raw reply into the operation's result, choosing the body type by the status code.
    /// </summary>
    internal static class ResponseHandler
    {
        /// <summary>
        /// Returns the body as T when the status is not an error and maps to T. Otherwise throws
        /// ApiException carrying the body parsed as the status's mapped type (null if unmapped
        /// or unreadable).
        /// </summary>
        public static T HandleAsyncResponse<T>(HttpClientResponse response, Dictionary<string, Type> statusCodeToTypeMap)
        {
            if (response.IsNetworkError)
            {
                throw new ApiException($"Network error: {response.ErrorMessage}", response);
            }
            var text = response.Data == null ? string.Empty : Encoding.UTF8.GetString(response.Data);
            statusCodeToTypeMap.TryGetValue(response.StatusCode.ToString(), out var type);
            if (!response.IsHttpError && type != null && typeof(T).IsAssignableFrom(type))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(text);
                }
                catch (JsonException e)
                {
                    throw new ApiException($"Could not deserialize the {response.StatusCode} response: {e.Message}", response, null, e);
                }
            }
            object errorBody = null;
            if (type != null)
            {
                try
                {
                    errorBody = JsonConvert.DeserializeObject(text, type);
                }
                catch (JsonException)
                {
                    // An error body that does not parse leaves ErrorBody null; the status still tells.
                }
            }
            throw new ApiException($"HTTP {response.StatusCode}: {text}", response, errorBody);
        }
    }
}
