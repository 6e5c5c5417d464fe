/*
 * Defines chat roles and a provider contract that turns a system prompt and prior turns into one
 * reply string, cancellable by token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.UI.Services.AiAssistant;

public enum AiChatRole { User, Assistant }

public interface IAiChatProvider
{
    Task<string> CompleteAsync(string systemPrompt, IReadOnlyList<AiChatTurn> conversation, CancellationToken ct);
}
