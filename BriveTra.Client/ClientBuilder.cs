/*
 * Collects REST and WebSocket connection settings through chained setters, each of which returns
 * the same builder, and turns them into a BriveTraClient in Build. Setting the REST base URL also
 * derives a WebSocket base URL from it, so an explicit WebSocket URL must be set after the REST
 * one to take effect. Both URLs pass through BuildWebSocketBaseUrl, which swaps http(s) for ws(s),
 * drops query and fragment and strips a trailing "/api" segment. Build then trims trailing
 * slashes, fills an HttpConfig with JSON default headers and creates one WebSocketConfig for the
 * event stream path under the WebSocket base.
 */
using System;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.WebSocket.Configuration;

namespace BriveTra.Client.TradeClient
{
    /// <summary>
    /// Builder for configuring and creating BriveTra clients
    /// </summary>
    public class ClientBuilder
    {
        /// <summary>
        /// Stays empty until WithBaseUrl runs; Build does not check it, so an unset builder
        /// produces a config with an empty base URL.
        /// </summary>
        private string _baseUrl = string.Empty;
        /// <summary>
        /// Written by both WithBaseUrl and WithWebSocketBaseUrl, so whichever runs last wins.
        /// </summary>
        private string _webSocketBaseUrl = string.Empty;
        private TimeSpan _httpTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Zero is accepted by WithRetryPolicy; only negative counts are rejected.
        /// </summary>
        private int _maxRetryAttempts = 3;
        private TimeSpan _retryDelay = TimeSpan.FromSeconds(1);
        private bool _enableLogging = true;
        private bool _autoReconnectWebSockets = true;

        /// <summary>
        /// Set the base URL for REST API calls
        /// </summary>
        public ClientBuilder WithBaseUrl(string baseUrl)
        {
            // Rejects null before deriving the WebSocket URL, so the derivation never sees null
            // from this path.
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            // Overwrites any URL set earlier through WithWebSocketBaseUrl.
            _webSocketBaseUrl = BuildWebSocketBaseUrl(baseUrl);
            return this;
        }

        /// <summary>
        /// Set the base URL for WebSocket connections
        /// </summary>
        public ClientBuilder WithWebSocketBaseUrl(string webSocketBaseUrl)
        {
            _webSocketBaseUrl = BuildWebSocketBaseUrl(webSocketBaseUrl);
            return this;
        }

        /// <summary>
        /// Set HTTP timeout
        /// </summary>
        public ClientBuilder WithHttpTimeout(TimeSpan timeout)
        {
            // Zero is rejected as well as negative values, unlike the retry delay, which may be
            // zero.
            if (timeout <= TimeSpan.Zero)
                throw new ArgumentException("Timeout must be greater than zero", nameof(timeout));

            _httpTimeout = timeout;
            return this;
        }

        /// <summary>
        /// Set retry configuration for HTTP requests
        /// </summary>
        public ClientBuilder WithRetryPolicy(int maxAttempts, TimeSpan retryDelay)
        {
            if (maxAttempts < 0)
                throw new ArgumentException("Max attempts cannot be negative", nameof(maxAttempts));
            if (retryDelay < TimeSpan.Zero)
                throw new ArgumentException("Retry delay cannot be negative", nameof(retryDelay));

            _maxRetryAttempts = maxAttempts;
            _retryDelay = retryDelay;
            return this;
        }

        /// <summary>
        /// Enable or disable logging
        /// </summary>
        public ClientBuilder WithLogging(bool enableLogging)
        {
            _enableLogging = enableLogging;
            return this;
        }

        /// <summary>
        /// Configure WebSocket auto-reconnect behavior
        /// </summary>
        public ClientBuilder WithAutoReconnect(bool autoReconnect)
        {
            _autoReconnectWebSockets = autoReconnect;
            return this;
        }

        /// <summary>
        /// Build the configured BriveTra client
        /// </summary>
        public BriveTraClient Build()
        {
            // Trimming here keeps the appended stream path from producing a double slash.
            var normalizedWebSocketBase = _webSocketBaseUrl.TrimEnd('/');

            // Configure HTTP settings for main API
            var httpConfig = new BriveTra.Infrastructure.Http.Configuration.HttpConfig
            {
                BaseUrl = _baseUrl.TrimEnd('/'),
                Timeout = _httpTimeout,
                MaxRetryAttempts = _maxRetryAttempts,
                RetryDelay = _retryDelay,
                EnableLogging = _enableLogging,
                DefaultHeaders = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "Accept", "application/json" },
                    { "Content-Type", "application/json" }
                }
            };

            // Create a single WebSocket configuration for the main WebSocket service
            var webSocketConfig = BriveTra.Infrastructure.WebSocket.Configuration.WebSocketConfig.Create(
                $"{normalizedWebSocketBase}/ws/stream=events", null);

            // Set after Create so these builder values replace whatever Create assigned.
            webSocketConfig.AutoReconnect = _autoReconnectWebSockets;
            webSocketConfig.EnableLogging = _enableLogging;

            return new BriveTraClient(httpConfig, webSocketConfig);
        }

        /// <summary>
        /// Create a default builder with common settings
        /// </summary>
        public static ClientBuilder CreateDefault()
        {
            return new ClientBuilder();
        }

        /// <summary>
        /// Create a builder for a specific base URL
        /// </summary>
        public static ClientBuilder Create(string baseUrl, string apiKey)
        {
            // Only the base URL is applied; the WebSocket URL comes from the derivation in
            // WithBaseUrl.
            return new ClientBuilder().WithBaseUrl(baseUrl);
        }

        public static ClientBuilder Create(string baseUrl, string apiKey, string webSocketBaseUrl)
        {
            return new ClientBuilder()
                .WithBaseUrl(baseUrl)
                .WithWebSocketBaseUrl(webSocketBaseUrl);
        }

        private static string BuildWebSocketBaseUrl(string baseUrl)
        {
            // Absolute URLs are rebuilt structurally; anything else falls back to plain text
            // replacement below.
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                // Schemes other than http and https, such as an already given wss, pass through
                // unchanged.
                var scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" :
                    uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? "ws" :
                    uri.Scheme;

                // Host and port are copied from the parsed URI while query and fragment are
                // cleared, so a "?key=..." part never reaches the stream URL.
                var uriBuilder = new UriBuilder(uri)
                {
                    Scheme = scheme,
                    Query = string.Empty,
                    Fragment = string.Empty
                };

                uriBuilder.Path = NormalizeWebSocketPath(uriBuilder.Path);

                return uriBuilder.Uri.ToString().TrimEnd('/');
            }

            // Replaces every occurrence, not only a leading scheme, and leaves any "/api" suffix
            // in place.
            return baseUrl
                .Replace("http://", "ws://")
                .Replace("https://", "wss://");
        }

        private static string NormalizeWebSocketPath(string path)
        {
            // An empty or whitespace path yields an empty string, which leaves the URI at its
            // root.
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var trimmed = path.TrimEnd('/');

            // The match ignores case, so "/API" is stripped as well, and it needs the slash, so
            // "/myapi" stays.
            if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the last four characters, the "/api" segment; "/v1/api/" becomes "/v1".
                trimmed = trimmed[..^4];
            }

            return trimmed;
        }
    }
}
