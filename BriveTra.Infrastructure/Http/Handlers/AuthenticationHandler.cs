/*
 * Holds one bearer token in memory and puts it on outgoing requests as an Authorization header.
 * The token can be set, cleared or read directly, and ApplyAuthentication reads it at the moment
 * each request is built.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Http.Handlers
{
    public sealed class AuthenticationHandler
    {
        private readonly FileLogger _logger;
        private string? _bearerToken;

        public AuthenticationHandler()
        {
            _logger = LogManager.Instance.GetLogger(nameof(AuthenticationHandler));
        }

        public void SetBearerToken(string token)
        {
            // A blank token is ignored with a warning, and any previous token stays in place.
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.Warning("Attempted to set empty bearer token");
                return;
            }

            _bearerToken = token;
            _logger.Info("Bearer token updated");
        }

        public void ClearToken()
        {
            _bearerToken = null;
            _logger.Info("Bearer token cleared");
        }

        public string? GetBearerToken()
        {
            return _bearerToken;
        }

        public void ApplyAuthentication(HttpRequestMessage request)
        {
            // With no token the request is left untouched, and nothing is removed from it.
            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
            }
        }

        public bool HasValidToken()
        {
            // Checks only that a non-blank token is held; nothing here inspects the token's
            // content or expiry.
            return !string.IsNullOrWhiteSpace(_bearerToken);
        }
    }
}
