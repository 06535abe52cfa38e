/*
 * Holds the settings used to build and tune the HTTP client: base address, timeout, retry limits,
 * logging switches and default headers. CreateDefault returns a preset, and Validate checks the
 * value ranges and throws on the first check that fails.
 */
using System;
using System.Collections.Generic;

namespace BriveTra.Infrastructure.Http.Configuration
{
    public sealed class HttpConfig
    {
        /// <summary>
        /// Empty by default, which Validate rejects, so BaseUrl must be set before RestApiClient's
        /// constructor validates the config.
        /// </summary>
        public string BaseUrl { get; set; } = string.Empty;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Counts total sends rather than extra retries, so 3 means at most three sends. In the
        /// response-based retry path, 0 still allows one send.
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;
        public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);
        public bool EnableLogging { get; set; } = true;
        public bool EnableSensitiveLogging { get; set; } = false;
        /// <summary>
        /// Zero is allowed and makes logged bodies empty rather than unlimited.
        /// </summary>
        public int MaxLoggedBodyLength { get; set; } = 2048;
        /// <summary>
        /// A config built with new starts with no default headers; only CreateDefault adds the JSON
        /// Accept and Content-Type entries.
        /// </summary>
        public Dictionary<string, string> DefaultHeaders { get; set; } = new();

        public static HttpConfig CreateDefault(string baseUrl)
        {
            return new HttpConfig
            {
                BaseUrl = baseUrl.TrimEnd('/'),
                Timeout = TimeSpan.FromSeconds(30),
                MaxRetryAttempts = 3,
                RetryDelay = TimeSpan.FromSeconds(1),
                MaxRetryDelay = TimeSpan.FromSeconds(30),
                EnableLogging = true,
                EnableSensitiveLogging = false,
                MaxLoggedBodyLength = 2048,
                DefaultHeaders = new Dictionary<string, string>
                {
                    { "Accept", "application/json" },
                    { "Content-Type", "application/json" }
                }
            };
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
                throw new InvalidOperationException("BaseUrl cannot be empty");

            if (Timeout <= TimeSpan.Zero)
                throw new InvalidOperationException("Timeout must be greater than zero");

            if (MaxRetryAttempts < 0)
                throw new InvalidOperationException("MaxRetryAttempts cannot be negative");

            if (RetryDelay < TimeSpan.Zero)
                throw new InvalidOperationException("RetryDelay cannot be negative");

            if (MaxRetryDelay <= TimeSpan.Zero)
                throw new InvalidOperationException("MaxRetryDelay must be greater than zero");

            if (MaxLoggedBodyLength < 0)
                throw new InvalidOperationException("MaxLoggedBodyLength cannot be negative");
        }
    }
}
