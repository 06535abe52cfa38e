/*
 * Sends a system prompt and a conversation to a chat completions endpoint and returns the text of
 * the first choice. The constructor fixes the model, temperature, output cap and token. It obtains
 * an HttpClient from AiHttpClientFactory for a base URL: the custom proxy when set, otherwise the
 * repository's AI URL, otherwise the public default. Each CompleteAsync call builds a fresh
 * request and posts it with a bearer header. A non-success status becomes an exception carrying a
 * short excerpt of the response body.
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
/// Chat completions provider authenticated with a bearer token.
/// </summary>
internal sealed class OpenAiChatProvider : IAiChatProvider
{
    private const string DefaultBaseUrl = "https://api.openai.com";

    private readonly HttpClient _http;
    private readonly string _model;
    private readonly double _temperature;
    private readonly int _maxTokens;
    private readonly string _token;

    public OpenAiChatProvider(AiSettings settings, string token)
    {
        // A blank token is rejected here, so a provider is never constructed without one.
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("AI token is missing.");

        _token = token;
        _model = settings.Model;
        _temperature = settings.Temperature;
        _maxTokens = settings.MaxOutputTokens;
        _http = AiHttpClientFactory.Get(string.IsNullOrWhiteSpace(settings.CustomProxyBaseUrl)
            ? GARVARIA.Infrastructure.Services.CompaniesRepository.Instance.AiBaseUrl ?? DefaultBaseUrl
            : settings.CustomProxyBaseUrl);
    }

    public async Task<string> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<AiChatTurn> conversation,
        CancellationToken ct)
    {
        // o1 models take neither a system message, max_tokens nor temperature: the prompt goes first as a
        // user message and the cap as max_completion_tokens.
        var isO1 = _model.StartsWith("o1", StringComparison.Ordinal);
        // Capacity covers the leading prompt message plus one message per turn; any role other
        // than User is sent as assistant.
        var messages = new List<OpenAiMessage>(conversation.Count + 1)
        {
            new() { Role = isO1 ? "user" : "system", Content = systemPrompt }
        };
        foreach (var t in conversation)
        {
            messages.Add(new OpenAiMessage
            {
                Role = t.Role == AiChatRole.User ? "user" : "assistant",
                Content = t.Text ?? string.Empty
            });
        }

        // Exactly one of the two token caps is set; JsonOpts leaves the null cap and a null
        // temperature out of the JSON.
        var request = new OpenAiRequest
        {
            Model = _model,
            Messages = messages,
            MaxTokens = isO1 ? null : _maxTokens,
            MaxCompletionTokens = isO1 ? _maxTokens : null,
            Temperature = isO1 ? null : _temperature
        };

        using var http = new HttpRequestMessage(HttpMethod.Post, "/v1/chat/completions");
        http.Content = JsonContent.Create(request, options: JsonOpts);
        // The token is set on each request rather than on the shared client.
        http.Headers.Authorization = new("Bearer", _token);

        // ResponseHeadersRead returns once the headers arrive, so the status is checked before the
        // body is read.
        using var response = await _http.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"AI provider returned {(int)response.StatusCode} {response.ReasonPhrase}. {Excerpt(body)}");
        }

        var decoded = await response.Content.ReadFromJsonAsync<OpenAiResponse>(JsonOpts, ct)
            .ConfigureAwait(false);
        // A missing choices list, an empty list or a null message yields an empty string rather
        // than an exception.
        var text = decoded?.Choices?.FirstOrDefault()?.Message?.Content;
        return text ?? string.Empty;
    }

    private static string Excerpt(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Bodies longer than 240 characters are cut to 240 plus an ellipsis, so a 1000-character
        // body becomes 241 characters.
        return s.Length <= 240 ? s : s[..240] + "…";
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class OpenAiRequest
    {
        [JsonPropertyName("model")]       public string Model { get; set; } = "";
        [JsonPropertyName("messages")]    public List<OpenAiMessage> Messages { get; set; } = new();
        [JsonPropertyName("max_tokens")]  public int? MaxTokens { get; set; }
        [JsonPropertyName("max_completion_tokens")] public int? MaxCompletionTokens { get; set; }
        [JsonPropertyName("temperature")] public double? Temperature { get; set; }
    }

    private sealed class OpenAiMessage
    {
        [JsonPropertyName("role")]    public string Role { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    private sealed class OpenAiResponse
    {
        [JsonPropertyName("choices")] public List<OpenAiChoice>? Choices { get; set; }
    }

    private sealed class OpenAiChoice
    {
        [JsonPropertyName("message")] public OpenAiMessage? Message { get; set; }
    }
}
