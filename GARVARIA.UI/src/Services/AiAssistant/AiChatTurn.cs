namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>
/// One message of the AI chat: who said it and what.
/// </summary>
public sealed record AiChatTurn(AiChatRole Role, string Text);
