namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>The service the assistant's questions go to; CustomProxy speaks the Anthropic shape at its own base URL.</summary>
public enum AiProvider
{
    Anthropic,
    OpenAi,
    CustomProxy
}
