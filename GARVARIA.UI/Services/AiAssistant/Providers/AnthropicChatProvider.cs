/*
 * Sends one chat completion per call over HTTP. The constructor checks the token and proxy
 * settings and picks a shared client for the chosen base URL. CompleteAsync maps the turns into a
 * JSON request, posts it with the key and version headers, and turns a failure status into an
 * exception carrying an excerpt of the body. A successful reply is decoded and its text blocks
 * concatenated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services.AiAssistant.Providers;

/// <summary>
/// Messages API provider authenticated with an x-api-key header; also serves CustomProxy, which speaks the
/// same shape at its own base URL.
/// </summary>
internal sealed class AnthropicChatProvider : IAiChatProvider
{
    private const string DefaultBaseUrl = "https://api.anthropic.com";
    private const string ApiVersion = "2023-06-01";

    private readonly HttpClient _http;
    private readonly string _model;
    private readonly double _temperature;
    private readonly int _maxTokens;
    private readonly string _token;

    public AnthropicChatProvider(AiSettings settings, string token)
    {
        // Both checks run before anything is stored, so a provider without a token, or a
        // CustomProxy without its URL, is never built.
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("AI token is missing.");
        if (settings.Provider == AiProvider.CustomProxy && string.IsNullOrWhiteSpace(settings.CustomProxyBaseUrl))
            throw new InvalidOperationException("Custom proxy base URL is not set.");

        _token = token;
        _model = settings.Model;
        _temperature = settings.Temperature;
        _maxTokens = settings.MaxOutputTokens;
        // A non-blank CustomProxyBaseUrl wins whatever the provider is; otherwise the repository's
        // AiBaseUrl is used, and the built-in default when that is null.
        _http = AiHttpClientFactory.Get(string.IsNullOrWhiteSpace(settings.CustomProxyBaseUrl)
            ? GARVARIA.Infrastructure.Services.CompaniesRepository.Instance.AiBaseUrl ?? DefaultBaseUrl
            : settings.CustomProxyBaseUrl);
    }

    /// <summary>
    /// The system prompt goes in the request's own "system" field; the conversation follows as user and
    /// assistant messages in order.
    /// </summary>
    public async Task<string> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<AiChatTurn> conversation,
        CancellationToken ct)
    {
        var request = new AnthropicRequest
        {
            Model = _model,
            System = string.IsNullOrEmpty(systemPrompt) ? null : systemPrompt,
            Messages = conversation.Select(t => new AnthropicMessage
            {
                Role = t.Role == AiChatRole.User ? "user" : "assistant",
                Content = t.Text ?? string.Empty
            }).ToList(),
            MaxTokens = _maxTokens,
            Temperature = _temperature
        };

        // The relative path is resolved against the HttpClient's BaseAddress, so the same request
        // serves the default service and a proxy.
        using var http = new HttpRequestMessage(HttpMethod.Post, "/v1/messages");
        http.Content = JsonContent.Create(request, options: JsonOpts);
        http.Headers.Add("x-api-key", _token);
        http.Headers.Add("anthropic-version", ApiVersion);

        // ResponseHeadersRead returns once the headers arrive; the body is read afterwards, either
        // as error text or as JSON.
        using var response = await _http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"AI provider returned {(int)response.StatusCode} {response.ReasonPhrase}. {Excerpt(body)}");
        }

        // For example, blocks text "Hi", tool_use, text " there" yield "Hi there".
        var decoded = await response.Content.ReadFromJsonAsync<AnthropicResponse>(JsonOpts, ct)
            .ConfigureAwait(false);
        // The reply's text blocks are joined; other block types are skipped.
        var texts = decoded?.Content?.Where(b => b.Type == "text").Select(b => b.Text ?? string.Empty);
        // With no decoded reply or no content array, the answer is an empty string.
        return texts == null ? string.Empty : string.Concat(texts);
    }

    private static string Excerpt(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Bodies over 240 characters keep their first 240 plus an ellipsis, which keeps the
        // exception message short.
        return s.Length <= 240 ? s : s[..240] + "…";
    }

    /// <summary>
    /// Null properties are left out, so an empty system prompt sends no "system" field at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class AnthropicRequest
    {
        [JsonPropertyName("model")]       public string Model { get; set; } = "";
        [JsonPropertyName("system")]      public string? System { get; set; }
        [JsonPropertyName("messages")]    public List<AnthropicMessage> Messages { get; set; } = new();
        [JsonPropertyName("max_tokens")]  public int MaxTokens { get; set; }
        [JsonPropertyName("temperature")] public double Temperature { get; set; }
    }

    private sealed class AnthropicMessage
    {
        [JsonPropertyName("role")]    public string Role { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    private sealed class AnthropicResponse
    {
        [JsonPropertyName("content")] public List<AnthropicBlock>? Content { get; set; }
    }

    private sealed class AnthropicBlock
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
    }
}
