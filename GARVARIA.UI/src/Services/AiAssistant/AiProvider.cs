using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>
/// Supported AI providers.
/// </summary>
public enum AiProvider { Anthropic, OpenAi, CustomProxy }
