using System;

namespace BriveTra.Infrastructure.WebSocket.Configuration
{
    /// <summary>
    /// Configuration for WebSocket connections.
    /// </summary>
    public sealed class WebSocketConfig
    {
        /// <summary>
        /// WebSocket URL (ws:// or wss://).
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// JWT Token for authentication (optional).
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// Connection timeout.
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Keep-alive interval.
        /// </summary>
        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Enable automatic reconnection on disconnect.
        /// </summary>
        public bool AutoReconnect { get; set; } = true;

        /// <summary>
        /// Maximum number of reconnection attempts.
        /// </summary>
        public int MaxReconnectAttempts { get; set; } = int.MaxValue;

        /// <summary>
        /// Initial delay before reconnection attempt.
        /// </summary>
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Maximum delay between reconnection attempts.
        /// </summary>
        public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Enable detailed logging.
        /// </summary>
        public bool EnableLogging { get; set; } = true;

        /// <summary>
        /// Buffer size for receiving messages.
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 8192;

        /// <summary>
        /// Creates default WebSocket configuration.
        /// </summary>
        public static WebSocketConfig Create(string url, string authToken = null)
        {
            return new WebSocketConfig
            {
                Url = NormalizeUrl(url).TrimEnd('/'),
                AuthToken = authToken,
                ConnectTimeout = TimeSpan.FromSeconds(30),
                KeepAliveInterval = TimeSpan.FromSeconds(30),
                AutoReconnect = true,
                MaxReconnectAttempts = int.MaxValue,
                ReconnectDelay = TimeSpan.FromSeconds(1),
                MaxReconnectDelay = TimeSpan.FromSeconds(1),
                EnableLogging = true,
                ReceiveBufferSize = 8192
            };
        }

        /// <summary>
        /// Validates the configuration.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Url))
                throw new InvalidOperationException("WebSocket URL cannot be empty");

            Url = NormalizeUrl(Url).TrimEnd('/');

            if (!Url.StartsWith("ws://") && !Url.StartsWith("wss://"))
                throw new InvalidOperationException("WebSocket URL must start with ws:// or wss://");

            // KeepAliveInterval, MaxReconnectAttempts and the reconnect delays are not checked
            // here.
            if (ConnectTimeout <= TimeSpan.Zero)
                throw new InvalidOperationException("ConnectTimeout must be greater than zero");

            if (ReceiveBufferSize <= 0)
                throw new InvalidOperationException("ReceiveBufferSize must be greater than zero");
        }

        private static string NormalizeUrl(string url)
        {
            var trimmed = url.Trim();

            // Only the scheme is rewritten; the host, path and query are kept as written.
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return "ws://" + trimmed.Substring("http://".Length);

            if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "wss://" + trimmed.Substring("https://".Length);

            return trimmed;
        }
    }
}
