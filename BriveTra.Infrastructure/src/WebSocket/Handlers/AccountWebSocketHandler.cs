using System.Text.Json;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Trading.History;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class AccountSummaryWebSocketEventArgs : EventArgs
{
    public AccountSummary? Summary { get; init; }
}

public sealed class AccountHistoryWebSocketEventArgs : EventArgs
{
    public AccountHistory? History { get; init; }
}

/// <summary>
/// Account summary pushes and new account history records.
/// </summary>
public sealed class AccountWebSocketHandler
{
    public event EventHandler<AccountSummaryWebSocketEventArgs>? AccountSummaryReceived;

    public event EventHandler<AccountHistoryWebSocketEventArgs>? AccountHistoryReceived;

    internal void HandleSummary(JsonElement? value)
    {
        if (WebSocketPayload.TryRead<AccountSummary>(value, out var summary))
            AccountSummaryReceived?.Invoke(this, new AccountSummaryWebSocketEventArgs { Summary = summary });
    }

    internal void HandleHistory(JsonElement? value)
    {
        if (WebSocketPayload.TryRead<AccountHistory>(value, out var history))
            AccountHistoryReceived?.Invoke(this, new AccountHistoryWebSocketEventArgs { History = history });
    }
}
