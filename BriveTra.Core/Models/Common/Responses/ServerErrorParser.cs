/*
 * Builds a failed ApiResponse from whatever error body the server returns, whether a JSON object,
 * a JSON string or text that isn't JSON, and falls back to a fixed note when nothing usable is
 * found.
 */
using System.Text.Json;

namespace BriveTra.Core.Models.Common.Responses;

/// <summary>
/// Turns a server's error body ({"errorCode"|"code", "message"|"detail"|"title"}, or plain text) into a failed ApiResponse.
/// </summary>
public static class ServerErrorParser
{
    public static ApiResponse<T> ToErrorResponse<T>(string? rawContent, string operation)
    {
        string? code = null;
        string? message = null;
        if (!string.IsNullOrWhiteSpace(rawContent))
        {
            try
            {
                using var doc = JsonDocument.Parse(rawContent);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    code = Find(doc.RootElement, "errorCode", "code");
                    message = Find(doc.RootElement, "message", "detail", "title");
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.String)
                {
                    message = doc.RootElement.GetString();
                }
            }
            catch (JsonException)
            {
                message = rawContent.Trim();
            }
        }

        // Example: the body {"code":"E12","message":"Bad volume"} with operation Close gives
        // "Close failed: Bad volume" with code E12; a bare JSON number matches neither branch and
        // falls back to the fixed note.
        return ApiResponse<T>.ErrorResponse($"{operation} failed: {message ?? "no details from the server"}", code);
    }

    private static string? Find(JsonElement element, params string[] names)
    {
        // Matches in the object's property order, not in the order of the names, so
        // {"code":5,"errorCode":"X"} yields 5; non-string values come back as raw JSON text, and
        // null values are skipped.
        foreach (var property in element.EnumerateObject())
        {
            if (names.Any(n => property.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) &&
                property.Value.ValueKind != JsonValueKind.Null)
            {
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
            }
        }
        return null;
    }
}
