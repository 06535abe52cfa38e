/*
 * Sends a conversation to the configured AI provider and turns every outcome except cancellation
 * into an AiChatReply. The system prompt comes from a delegate, either supplied directly or built
 * from a chart snapshot through AiSystemPrompt, and it is rebuilt on every AskAsync call. Each
 * request reads the token from AiTokenVault and settings from AiSettings, picks a provider for the
 * chosen AiProvider value, and awaits its CompleteAsync. TestTokenAsync uses the same provider
 * choice with a caller-supplied token and a fixed one-line exchange.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GARVARIA.UI.Services.AiAssistant;
using GARVARIA.UI.Services.AiAssistant.Providers;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed class AiChatService
    {
        private readonly Func<string> _systemPromptProvider;

        public AiChatService(Func<ChartAiSnapshot> snapshotProvider)
        {
            if (snapshotProvider == null) throw new ArgumentNullException(nameof(snapshotProvider));
            // The snapshot is captured each time the prompt is built, not when the service is
            // created; a throwing snapshot provider hands AiSystemPrompt.Build a null snapshot
            // instead of failing.
            _systemPromptProvider = () => AiSystemPrompt.Build(SafeCapture(snapshotProvider));
        }

        public AiChatService(Func<string> systemPromptProvider)
        {
            _systemPromptProvider = systemPromptProvider ?? throw new ArgumentNullException(nameof(systemPromptProvider));
        }

        public bool IsConfigured => AiTokenVault.HasToken;

        public async Task<AiChatReply> AskAsync(
            System.Collections.Generic.IReadOnlyList<AiChatTurn> conversation,
            CancellationToken ct)
        {
            string token = AiTokenVault.TryRead();
            // A missing or blank token returns an error reply without building a prompt or
            // touching the network.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new AiChatReply
                {
                    IsError = true,
                    Text    = "AI token not configured. Click the settings (⚙) button to add yours."
                };
            }

            try
            {
                // Settings are loaded per call, so a provider or endpoint change applies to the
                // next question without recreating the service.
                var settings = AiSettings.Load();
                string prompt = SafeBuildPrompt();

                IAiChatProvider provider;
                // Only OpenAi gets the OpenAI provider; Anthropic, CustomProxy and any other value
                // all go through AnthropicChatProvider.
                switch (settings.Provider)
                {
                    case AiProvider.Anthropic:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                    case AiProvider.OpenAi:
                        provider = new OpenAiChatProvider(settings, token);
                        break;
                    case AiProvider.CustomProxy:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                    default:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                }

                string answer = await provider
                    .CompleteAsync(prompt, conversation, ct)
                    .ConfigureAwait(false);
                // A blank answer is reported as an error reply rather than returned as empty text.
                if (string.IsNullOrWhiteSpace(answer))
                {
                    return new AiChatReply
                    {
                        IsError = true,
                        Text    = "The AI returned an empty response. Please retry."
                    };
                }
                return new AiChatReply { Text = answer };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller; every other exception becomes an error
                // reply carrying its message.
                throw;
            }
            catch (Exception ex)
            {
                return new AiChatReply
                {
                    IsError = true,
                    Text    = ex.Message
                };
            }
        }

        private string SafeBuildPrompt()
        {
            // A failing or null prompt delegate degrades to an empty system prompt rather than
            // failing the request.
            try { return _systemPromptProvider() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static ChartAiSnapshot? SafeCapture(Func<ChartAiSnapshot> snapshotProvider)
        {
            try { return snapshotProvider(); }
            catch { return null; }
        }

        /// <summary>
        /// Uses the token passed in, not the vault one, and unlike AskAsync it also catches
        /// cancellation and returns it as (false, message).
        /// </summary>
        public static async Task<(bool ok, string message)> TestTokenAsync(
            AiSettings settings,
            string token,
            CancellationToken ct)
        {
            try
            {
                IAiChatProvider provider;
                switch (settings.Provider)
                {
                    case AiProvider.Anthropic:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                    case AiProvider.OpenAi:
                        provider = new OpenAiChatProvider(settings, token);
                        break;
                    case AiProvider.CustomProxy:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                    default:
                        provider = new AnthropicChatProvider(settings, token);
                        break;
                }

                const string prompt = "You are a connection test responder. Reply with the single word OK.";
                var turns = new[]
                {
                    new AiChatTurn(AiChatRole.User, "Are you online?")
                };
                var answer = await provider.CompleteAsync(prompt, turns, ct).ConfigureAwait(false);
                // A non-blank answer comes back trimmed as the message; a blank one still counts
                // as success with "Connected.".
                return (true, string.IsNullOrWhiteSpace(answer) ? "Connected." : answer.Trim());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
