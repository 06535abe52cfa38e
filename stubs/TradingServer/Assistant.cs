// Stand-in for the AI providers' hosts (the broker's server does not have them): the Anthropic Messages shape
// (POST /v1/messages) and the OpenAI Chat Completions shape (POST /v1/chat/completions). The reply is computed
// from the last user message and, when the system prompt holds the program's CHART CONTEXT block, from its
// symbol, timeframe and candles (count, last close, first-to-last direction, range).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace TradingServer;

public static class Assistant
{
    /// <summary>
    /// Content is a plain string here, so a message whose content is an array of blocks fails to
    /// deserialize and gets the 400 reply; both real APIs accept such arrays.
    /// </summary>
    private sealed record Message(string? Role, string? Content);

    private sealed record ChatRequest(string? Model, string? System, List<Message>? Messages);

    private sealed record Chart(string Symbol, string Timeframe, int Digits, List<double[]> Candles);

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/messages", async (HttpContext http) =>
        {
            static IResult Error(int status, string type, string message)
                => Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);

            // This accepts any non-empty key, unlike the Anthropic API, which answers 401
            // authentication_error for an unknown key. It also never checks the anthropic-version
            // header or max_tokens, which the real API requires.
            if (string.IsNullOrWhiteSpace(http.Request.Headers["x-api-key"]))
                return Error(401, "authentication_error", "x-api-key header is required.");
            var r = await Read(http);
            var question = r?.Messages?.LastOrDefault(m => m.Role == "user")?.Content;
            if (string.IsNullOrWhiteSpace(question))
                return Error(400, "invalid_request_error", "messages: a user message is required.");
            var text = Answer(r!.System, question);
            return Results.Json(new
            {
                id = "msg_" + Id(),
                type = "message",
                role = "assistant",
                model = r.Model,
                content = new[] { new { type = "text", text } },
                stop_reason = "end_turn",
                usage = new { input_tokens = Tokens(r.System, r.Messages!), output_tokens = Tokens(text) }
            });
        });

        app.MapPost("/v1/chat/completions", async (HttpContext http) =>
        {
            static IResult Error(int status, string message, string? code)
                => Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status);

            var auth = http.Request.Headers.Authorization.ToString();
            // This accepts any non-empty bearer token, unlike OpenAI, which answers 401
            // invalid_api_key for a key it does not recognize.
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(auth[7..]))
                return Error(401, "Missing or empty bearer token.", "invalid_api_key");
            var r = await Read(http);
            var question = r?.Messages?.LastOrDefault(m => m.Role == "user")?.Content;
            if (string.IsNullOrWhiteSpace(question))
                return Error(400, "messages: a user message is required.", null);
            var system = r!.Messages!.FirstOrDefault(m => m.Role == "system")?.Content;
            var text = Answer(system, question);
            int prompt = Tokens(null, r.Messages!), completion = Tokens(text);
            return Results.Json(new
            {
                id = "chatcmpl-" + Id(),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = r.Model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
                usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion }
            });
        });
    }

    private static async Task<ChatRequest?> Read(HttpContext http)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<ChatRequest>(http.Request.Body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Id() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>A rough token count: one per four characters.</summary>
    private static int Tokens(string? system, List<Message> messages)
        => Tokens(system) + messages.Sum(m => Tokens(m.Content));

    /// <summary>
    /// This is a length estimate; the real APIs count with the model's tokenizer, so usage figures
    /// differ.
    /// </summary>
    private static int Tokens(string? text) => ((text?.Length ?? 0) + 3) / 4;

    private static string Answer(string? system, string question)
    {
        var q = question.Trim().ReplaceLineEndings(" ");
        var quoted = q.Length > 120 ? q[..117] + "..." : q;
        var chart = Parse(system);
        if (chart is { Candles.Count: > 0 })
        {
            var ci = CultureInfo.InvariantCulture;
            var f = "F" + chart.Digits;
            double first = chart.Candles[0][3], last = chart.Candles[^1][3];
            double high = chart.Candles.Max(c => c[1]), low = chart.Candles.Min(c => c[2]);
            var change = (last - first) / first * 100;
            var trend = last > first ? "up" : last < first ? "down" : "flat";
            var position = high > low ? (last - low) / (high - low) * 100 : 50;
            return $"{chart.Symbol} · {chart.Timeframe}: {chart.Candles.Count} candles, last close {last.ToString(f, ci)}, " +
                   $"trend {trend} ({change.ToString("+0.00;-0.00;0.00", ci)}% since the first bar). You asked: \"{quoted}\". " +
                   $"Over these bars the range runs from {low.ToString(f, ci)} (support) to {high.ToString(f, ci)} (resistance); " +
                   $"the last close sits {position.ToString("0", ci)}% of the way up it. " +
                   "ℹ️ This is analysis, not financial advice.";
        }

        var words = q.Split((char[])[' ', ',', '.', '?', '!', ';', ':', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
        var keywords = words.Where(w => w.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length).Take(3).ToList();
        return $"You asked: \"{quoted}\" ({words.Length} words). " +
               (keywords.Count > 0 ? $"The key terms are {string.Join(", ", keywords)}; " : "") +
               "no chart data came with the question, so this answer rests on the question alone.";
    }

    /// <summary>The CHART CONTEXT block as AiSystemPrompt writes it: Symbol, Timeframe and Quote precision lines,
    /// then CSV rows time_utc,open,high,low,close. Null without a block or without a Symbol line.</summary>
    private static Chart? Parse(string? system)
    {
        var start = system?.IndexOf("=== CHART CONTEXT", StringComparison.Ordinal) ?? -1;
        if (start < 0)
            return null;
        string? symbol = null, timeframe = null;
        var digits = 5;
        var candles = new List<double[]>();
        foreach (var raw in system![start..].Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("=== END CHART CONTEXT", StringComparison.Ordinal))
                break;
            if (line.StartsWith("Symbol: ", StringComparison.Ordinal))
                symbol ??= line[8..];
            else if (line.StartsWith("Timeframe: ", StringComparison.Ordinal))
                timeframe ??= line[11..];
            else if (line.StartsWith("Quote precision: ", StringComparison.Ordinal) && int.TryParse(line[17..].Split(' ')[0], out var d))
                digits = Math.Clamp(d, 0, 8);
            else if (line.Split(',') is [var time, .. var ohlc] && ohlc.Length == 4 && time.EndsWith('Z'))
            {
                var v = new double[4];
                if (ohlc.Select((s, i) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])).All(ok => ok))
                    candles.Add(v);
            }
        }
        return symbol == null ? null : new Chart(symbol, timeframe ?? "", digits, candles);
    }
}
