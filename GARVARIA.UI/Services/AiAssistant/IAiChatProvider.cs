using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>Who wrote a turn of the conversation.</summary>
public enum AiChatRole
{
    User,
    Assistant
}

/// <summary>One turn of the conversation sent to the provider.</summary>
public sealed record AiChatTurn(AiChatRole Role, string Text);

/// <summary>A chat provider: the system prompt and the conversation in, the assistant's reply out.</summary>
public interface IAiChatProvider
{
    Task<string> CompleteAsync(string systemPrompt, IReadOnlyList<AiChatTurn> conversation, CancellationToken ct);
}
