/*
 * Wraps a ClientWebSocket as a text-message connection that reports only through events.
 * ConnectAsync creates a new socket and token source, raises OnConnected, then starts a receive
 * loop without awaiting it. The loop joins fragmented frames into whole UTF-8 strings for
 * OnMessageReceived until a close frame, cancellation or error. SendAsync writes one text frame
 * only while the socket is open. DisconnectAsync closes the socket, cancels the loop and drops the
 * socket, and DisposeAsync also disposes the token source.
 */
using System.Net.WebSockets;
using System.Text;

namespace GARVARIA.Infrastructure.Services;

public class WebSocketService : IAsyncDisposable
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;


    public event Action<string>? OnMessageReceived;
    public event Action? OnConnected;
    public event Action<string>? OnError;
    public event Action? OnClosed;




    public async Task ConnectAsync(string url)
    {
        _cts = new CancellationTokenSource();
        _socket = new ClientWebSocket();

        try
        {
            await _socket.ConnectAsync(new Uri(url), _cts.Token);
            OnConnected?.Invoke();

            // Not awaited, so ConnectAsync returns after the handshake and loop failures surface
            // only through OnError.
            _ = ReceiveLoopAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        // Captured locally so the loop keeps its own socket even after DisconnectAsync nulls the
        // field.
        var socket = _socket;

        try
        {
            while (socket is not null && socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;

                // Reads into the 8192-byte buffer until EndOfMessage, so a 20000-byte message
                // arrives as three chunks appended into one string.
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    // A close frame raises OnClosed, answers the close handshake and ends the
                    // loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        OnClosed?.Invoke();
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by client", cancellationToken);
                        return;
                    }

                    var chunk = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    sb.Append(chunk);

                } while (!result.EndOfMessage);

                var message = sb.ToString();
                OnMessageReceived?.Invoke(message);
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
        }
    }

    public async Task SendAsync(string message)
    {
        if (_socket == null || _socket.State != WebSocketState.Open)
            return;

        var bytes = Encoding.UTF8.GetBytes(message);
        await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
    }


    public async Task DisconnectAsync()
    {
        if (_socket != null)
        {
            try
            {
                // Close errors are swallowed so the cancel and dispose below still run.
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None);
            }
            catch { }
        }

        // Cancelling after the close stops any ReceiveAsync still pending in the loop.
        _cts?.Cancel();
        _socket?.Dispose();
        _socket = null;
    }


    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _cts?.Dispose();
    }
}
