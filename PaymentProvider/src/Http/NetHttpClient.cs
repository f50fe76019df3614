using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    /// <summary>
    /// IHttpClient over System.Net.Http. One shared client; each call has its own timeout in
    /// seconds. A refused or timed-out call comes back as a network error, not an exception.
    /// </summary>
    internal class NetHttpClient : IHttpClient
    {
        static readonly System.Net.Http.HttpClient k_Client = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public async Task<HttpClientResponse> MakeRequestAsync(string method, string url, byte[] body, Dictionary<string, string> headers, int requestTimeout)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
            {
                request.Content = new ByteArrayContent(body);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                // Content-Type and the like belong to the content; without a body they are dropped.
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(requestTimeout));
            try
            {
                using var reply = await k_Client.SendAsync(request, timeout.Token);
                var data = await reply.Content.ReadAsByteArrayAsync(timeout.Token);
                var replyHeaders = reply.Headers.Concat(reply.Content.Headers)
                    .ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
                var status = (long)reply.StatusCode;
                return new HttpClientResponse(replyHeaders, status, status >= 400, false, data, null);
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                return new HttpClientResponse(new Dictionary<string, string>(), 0, false, true, null, e.Message);
            }
        }

        public Task<HttpClientResponse> MakeRequestAsync(string method, string url, List<IMultipartFormSection> body, Dictionary<string, string> headers, int requestTimeout, string boundary = null)
        {
            // No operation of the payment client sends a multipart form.
            throw new NotSupportedException("Multipart requests are not supported by NetHttpClient.");
        }
    }
}
