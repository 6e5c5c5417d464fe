using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Common.Requests;

/// <summary>
/// Body of POST /api/WebSocket/Subscribe.
/// </summary>
public class WebSocketSubscribeRequest
{
    public AccountId AccountId { get; set; }
}
