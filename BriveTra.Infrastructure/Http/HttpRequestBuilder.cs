using System.Net.Http.Headers;
using System.Text;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.Http;

/// <summary>
/// Fluent builder for constructing HTTP requests.
/// </summary>
public sealed class HttpRequestBuilder
{
    private HttpMethod _method = HttpMethod.Get;
    private string _uri = string.Empty;
    private readonly Dictionary<string, string> _headers = new();
    private readonly Dictionary<string, string> _queryParameters = new();
    private object? _body;
    private string? _bearerToken;
    private TimeSpan? _timeout;

    /// <summary>
    /// Sets the HTTP method.
    /// </summary>
    public HttpRequestBuilder WithMethod(HttpMethod method)
    {
        _method = method;
        return this;
    }

    /// <summary>
    /// Sets the request URI.
    /// </summary>
    public HttpRequestBuilder WithUri(string uri)
    {
        _uri = uri;
        return this;
    }

    /// <summary>
    /// Adds a header to the request.
    /// </summary>
    public HttpRequestBuilder WithHeader(string name, string value)
    {
        // A repeated header name replaces the earlier value, since only one value is kept per
        // name.
        _headers[name] = value;
        return this;
    }

    /// <summary>
    /// Adds multiple headers to the request.
    /// </summary>
    public HttpRequestBuilder WithHeaders(Dictionary<string, string> headers)
    {
        foreach (var header in headers)
        {
            _headers[header.Key] = header.Value;
        }
        return this;
    }

    /// <summary>
    /// Adds a query parameter to the request URI.
    /// </summary>
    public HttpRequestBuilder WithQueryParameter(string name, string value)
    {
        // A repeated parameter name replaces the earlier value, so each name appears once in the
        // query.
        _queryParameters[name] = value;
        return this;
    }

    /// <summary>
    /// Adds multiple query parameters to the request URI.
    /// </summary>
    public HttpRequestBuilder WithQueryParameters(Dictionary<string, string> parameters)
    {
        foreach (var parameter in parameters)
        {
            _queryParameters[parameter.Key] = parameter.Value;
        }
        return this;
    }

    /// <summary>
    /// Sets the request body as JSON.
    /// </summary>
    public HttpRequestBuilder WithBody<T>(T body)
    {
        _body = body;
        return this;
    }

    /// <summary>
    /// Sets the Bearer authentication token.
    /// </summary>
    public HttpRequestBuilder WithBearerToken(string token)
    {
        _bearerToken = token;
        return this;
    }

    /// <summary>
    /// Sets the request timeout.
    /// </summary>
    public HttpRequestBuilder WithTimeout(TimeSpan timeout)
    {
        _timeout = timeout;
        return this;
    }

    /// <summary>
    /// Creates a GET request.
    /// </summary>
    public HttpRequestBuilder Get(string uri)
    {
        _method = HttpMethod.Get;
        _uri = uri;
        return this;
    }

    /// <summary>
    /// Creates a POST request.
    /// </summary>
    public HttpRequestBuilder Post(string uri)
    {
        _method = HttpMethod.Post;
        _uri = uri;
        return this;
    }

    /// <summary>
    /// Creates a PUT request.
    /// </summary>
    public HttpRequestBuilder Put(string uri)
    {
        _method = HttpMethod.Put;
        _uri = uri;
        return this;
    }

    /// <summary>
    /// Creates a DELETE request.
    /// </summary>
    public HttpRequestBuilder Delete(string uri)
    {
        _method = HttpMethod.Delete;
        _uri = uri;
        return this;
    }

    /// <summary>
    /// Builds the HTTP request message.
    /// </summary>
    public HttpRequestMessage Build()
    {
        var uri = BuildUri();
        var message = new HttpRequestMessage(_method, uri);

        foreach (var header in _headers)
        {
            // Values are added without validation, so malformed values are not rejected here.
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (!string.IsNullOrWhiteSpace(_bearerToken))
        {
            // Set after the custom headers, so it takes precedence over any Authorization header
            // set through WithHeader.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearerToken);
        }

        if (_timeout.HasValue)
        {
            // Only stored in the request options under the key "Timeout"; it takes effect only if
            // a handler reads that key.
            message.Options.TryAdd("Timeout", _timeout.Value);
        }

        if (_body is not null)
        {
            // A body is sent only with POST or PUT; for other methods it is silently ignored.
            if (_method == HttpMethod.Post || _method == HttpMethod.Put)
            {
                // Uses the default options, so property names keep their declared casing rather
                // than camelCase.
                var jsonContent = JsonSerializer.Instance.Serialize(_body);
                message.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            }
        }

        return message;
    }

    private string BuildUri()
    {
        if (_queryParameters.Count == 0)
        {
            return _uri;
        }

        var builder = new StringBuilder(_uri.Length + 64);
        builder.Append(_uri);
        // Appends to any query already in the URI, e.g. "a?x=1" plus y=2 gives "a?x=1&y=2".
        builder.Append(_uri.Contains('?') ? '&' : '?');

        var first = true;
        foreach (var query in _queryParameters)
        {
            if (!first)
            {
                builder.Append('&');
            }

            // Keys and values are percent-encoded; the base URI is appended as given.
            builder.Append(Uri.EscapeDataString(query.Key));
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(query.Value));
            first = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Creates a new request builder.
    /// </summary>
    public static HttpRequestBuilder Create() => new();
}
