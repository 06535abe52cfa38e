using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GARVARIA.UI.Services.AiAssistant;

// User-editable knobs for the chart assistant. Provider routing, model and
// proxy URL live here; the token itself is NEVER stored in this class —
// it lives in AiTokenVault so the JSON file can be inspected/copied
// without exposing the credential.
public sealed class AiSettings
{
    public AiProvider Provider { get; set; } = AiProvider.Anthropic;

    // Heavier analyst model — multi-timeframe synthesis, indicator-grounded
    // trade setups, HTF-aligned confidence scoring. Swap for
    // claude-haiku-4-5-20251001 if you want a cheaper, faster read-out.
    public string Model { get; set; } = "claude-sonnet-4-6";

    // Base URL of the provider's API; required when Provider == CustomProxy, otherwise it replaces the
    // provider's public host when set. Must be https://… (http:// only on a loopback address).
    public string? CustomProxyBaseUrl { get; set; }

    // Lower temperature for rule-based chart analysis; we want determinism.
    public double Temperature { get; set; } = 0.2;

    // Generous output cap so the analyst can produce its full brief
    // (trend, key levels from multiple TFs, indicator-grounded long/short
    // scenarios) without truncating.
    public int MaxOutputTokens { get; set; } = 1500;

    // UX choices
    public bool AutoAnalyzeOnOpen { get; set; } = true;

    // Voice replies are OFF by default — the user opts in via the ears
    // toggle in the AI panel. Persisted here so the choice survives
    // restarts.
    public bool AutoSpeakReplies { get; set; } = false;

    // Sensible default model per provider.
    public static string DefaultModelFor(AiProvider provider) => provider switch
    {
        AiProvider.Anthropic => "claude-3-5-sonnet-20241022",
        AiProvider.OpenAi => "gpt-4o",
        AiProvider.CustomProxy => "claude-3-5-sonnet-20241022",
        _ => "claude-3-5-sonnet-20241022",
    };

    /// <summary>
    /// Only the Anthropic and OpenAI lists act as allow-lists in Sanitize. The CustomProxy list is
    /// never checked there, so a proxy may carry any non-blank model name.
    /// </summary>
    public static IReadOnlyList<string> AvailableModelsFor(AiProvider provider) => provider switch
    {
        AiProvider.Anthropic => new[]
        {
            "claude-sonnet-4-6",
            "claude-3-5-sonnet-20241022",
            "claude-3-5-haiku-20241022",
            "claude-3-opus-20240229",
            "claude-3-haiku-20240307",
            "claude-sonnet-4-5-20250929",
            "claude-opus-4-1-20250805",
            "claude-haiku-4-5-20251001",
        },
        AiProvider.OpenAi => new[]
        {
            "gpt-4o",
            "gpt-4o-mini",
            "gpt-4-turbo",
            "gpt-4",
            "o1-preview",
            "o1-mini",
            "gpt-3.5-turbo",
        },
        AiProvider.CustomProxy => new[]
        {
            // For custom proxies, models are typically provider-defined
            "claude-sonnet-4-6",
            "claude-3-5-sonnet-20241022",
            "claude-3-5-haiku-20241022",
            "claude-3-opus-20240229",
            "claude-3-haiku-20240307",
            "claude-sonnet-4-5-20250929",
            "claude-opus-4-1-20250805",
            "claude-haiku-4-5-20251001",
        },
        _ => new[] { "claude-3-5-sonnet-20241022" },
    };

    /// <summary>
    /// Never throws. A missing, blank, unreadable or malformed settings file yields defaults, so
    /// the assistant always starts with a usable configuration.
    /// </summary>
    public static AiSettings Load()
    {
        var raw = AiTokenVault.ReadSettingsRaw();
        // ReadSettingsRaw returns an empty string for both "no file" and "read failed", so both
        // land here as plain defaults.
        if (string.IsNullOrWhiteSpace(raw)) return new AiSettings();
        try
        {
            // Case-insensitive matching lets a hand-edited file with "provider" or "model" still
            // bind. Unknown keys are ignored, and absent keys keep their initializer values.
            var loaded = JsonSerializer.Deserialize<AiSettings>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A literal JSON null deserializes to null rather than throwing, hence the fallback
            // before sanitizing.
            return Sanitize(loaded ?? new AiSettings());
        }
        catch
        {
            // Any parse failure discards the whole file rather than keeping the fields that did
            // parse.
            return new AiSettings();
        }
    }

    /// <summary>
    /// The file on disk always holds sanitized values, so Load and Save agree on the same ranges.
    /// </summary>
    public void Save()
    {
        // Sanitize mutates and returns this same instance, so Save also clamps the live settings
        // object the caller holds.
        var sanitized = Sanitize(this);
        var json = JsonSerializer.Serialize(sanitized, new JsonSerializerOptions { WriteIndented = true });
        AiTokenVault.WriteSettingsRaw(json);
    }

    /// <summary>
    /// Clamps in place and returns the same instance. Temperature ends in [0, 1] and
    /// MaxOutputTokens in [256, 4096]; for example, 5000 becomes 4096 and 100 becomes 256.
    /// </summary>
    private static AiSettings Sanitize(AiSettings s)
    {
        // NaN fails both comparisons and passes through unchanged.
        if (s.Temperature < 0) s.Temperature = 0;
        if (s.Temperature > 1) s.Temperature = 1;
        if (s.MaxOutputTokens < 256) s.MaxOutputTokens = 256;
        if (s.MaxOutputTokens > 4096) s.MaxOutputTokens = 4096;

        // Sanitize model name - ensure it's valid for the selected provider
        if (string.IsNullOrWhiteSpace(s.Model))
        {
            // A blank model falls back to the per-provider default for every provider, CustomProxy
            // included.
            s.Model = DefaultModelFor(s.Provider);
        }
        else if (s.Provider != AiProvider.CustomProxy)
        {
            // The check is exact and case-sensitive, so a name differing only in case is replaced
            // by the default.
            var availableModels = AvailableModelsFor(s.Provider);
            if (!availableModels.Contains(s.Model))
            {
                s.Model = DefaultModelFor(s.Provider);
            }
        }

        // Sanitize custom proxy URL (kept for every provider: it is where their requests go)
        if (!string.IsNullOrWhiteSpace(s.CustomProxyBaseUrl))
        {
            // Only absolute https URLs survive, and http on a loopback address. Any other value is
            // cleared, leaving the provider with its default base URL.
            if (!Uri.TryCreate(s.CustomProxyBaseUrl, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            {
                // Invalid URL, clear it
                s.CustomProxyBaseUrl = null;
            }
        }

        return s;
    }
}
