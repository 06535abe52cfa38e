/*
 * Chat answer text, or a user-facing error message when IsError is true.
 */
namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed class AiChatReply
    {
        public bool IsError { get; init; }

        public string Text { get; init; } = string.Empty;
    }
}
