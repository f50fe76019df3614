using System.Collections.Generic;

namespace UnityEngine.Purchasing.PaymentProviderService.PaymentProvider
{
    /// <summary>
    /// Settings of a client or of one call: base path, request timeout in seconds, number of
    /// retries and extra headers. A null value means "not set here" and is filled by merging.
    /// </summary>
    internal class Configuration
    {
        public Configuration(string basePath, int? requestTimeout, int? numberOfRetries, IDictionary<string, string> headers)
        {
            BasePath = basePath;
            RequestTimeout = requestTimeout;
            NumberOfRetries = numberOfRetries;
            Headers = headers;
        }

        public string BasePath { get; set; }
        public int? RequestTimeout { get; set; }
        public int? NumberOfRetries { get; set; }
        public IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Merges two configurations; the first wins wherever it sets a value. Headers are joined,
        /// the first's winning on the same name. Either may be null (then the other is returned).
        /// </summary>
        public static Configuration MergeConfigurations(Configuration a, Configuration b)
        {
            if (a == null)
            {
                return b;
            }
            if (b == null)
            {
                return a;
            }
            IDictionary<string, string> headers = null;
            if (a.Headers != null || b.Headers != null)
            {
                headers = new Dictionary<string, string>();
                foreach (var header in b.Headers ?? new Dictionary<string, string>())
                {
                    headers[header.Key] = header.Value;
                }
                foreach (var header in a.Headers ?? new Dictionary<string, string>())
                {
                    headers[header.Key] = header.Value;
                }
            }
            return new Configuration(a.BasePath ?? b.BasePath, a.RequestTimeout ?? b.RequestTimeout, a.NumberOfRetries ?? b.NumberOfRetries, headers);
        }
    }
}
