/*
 * Hands out one long-lived HttpClient per base URL for the AI providers, all sharing a single
 * lazily created handler, so repeated requests reuse connections instead of building new clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

namespace GARVARIA.UI.Services.AiAssistant
{
    internal static class AiHttpClientFactory
    {
        /// <summary>
        /// Redirects are not followed and cookies are not kept; the handler decompresses gzip and
        /// deflate responses.
        /// </summary>
        private static readonly Lazy<HttpMessageHandler> SharedHandler = new(() => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = null,
            AllowAutoRedirect = false,
            UseCookies        = false,
            AutomaticDecompression = DecompressionMethods.GZip
                                  | DecompressionMethods.Deflate
        });

        private static readonly object _gate = new();
        /// <summary>
        /// Keys compare ordinally, so URLs that differ only in case or by a trailing slash get
        /// separate clients.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> _cache = new(StringComparer.Ordinal);

        public static HttpClient Get(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("baseUrl required", nameof(baseUrl));

            lock (_gate)
            {
                if (_cache.TryGetValue(baseUrl, out var existing))
                    return existing;
                // With disposeHandler set to false, disposing one cached client does not tear down
                // the handler the others share; a relative or malformed URL throws here, before
                // anything is cached.
                var client = new HttpClient(SharedHandler.Value, disposeHandler: false)
                {
                    BaseAddress = new Uri(baseUrl, UriKind.Absolute),
                    Timeout     = TimeSpan.FromSeconds(120)
                };
                // These default headers are shared by every caller using the same base URL, so
                // headers that vary per request belong on the request message.
                client.DefaultRequestHeaders.UserAgent.Clear();
                client.DefaultRequestHeaders.UserAgent.Add(
                    new ProductInfoHeaderValue("DaltaVex-AiAssistant", "1.0"));
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
                _cache[baseUrl] = client;
                return client;
            }
        }
    }
}
