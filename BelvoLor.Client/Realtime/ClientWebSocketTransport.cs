using System;
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// Creates fresh <see cref="ClientWebSocketTransport"/> sockets for the realtime client —
/// a single <see cref="System.Net.WebSockets.ClientWebSocket"/> may not be reconnected after a close, so each connect
/// attempt gets its own instance.
/// </summary>
public sealed class ClientWebSocketTransportFactory : IRealtimeTransportFactory
{
    /// <inheritdoc />
    public IRealtimeTransport Create() => new ClientWebSocketTransport();
}

/// <summary>
/// The .NET <see cref="IRealtimeTransport"/>, over <see cref="System.Net.WebSockets.ClientWebSocket"/>. A single
/// <see cref="System.Net.WebSockets.ClientWebSocket"/> may not be reconnected after a close, so the realtime client
/// creates a fresh transport for every connect attempt.
/// </summary>
public sealed class ClientWebSocketTransport : IRealtimeTransport
{
    /// <summary>Upper bound for the close handshake, so a peer that never answers a close frame does not block
    /// every disconnect.</summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// One 16 KiB receive buffer is reused across reads, so ReceiveAsync must not run concurrently
    /// on one transport.
    /// </summary>
    private readonly byte[] _chunk = new byte[16 * 1024];

    /// <summary>Creates a transport with the given keep-alive cadence (the realtime client's heartbeat).</summary>
    public ClientWebSocketTransport(TimeSpan? keepAliveInterval = null, TimeSpan? keepAliveTimeout = null)
    {
        // Both keep-alive defaults apply only when the caller passes null.
        _socket.Options.KeepAliveInterval = keepAliveInterval ?? TimeSpan.FromSeconds(20);
        _socket.Options.KeepAliveTimeout = keepAliveTimeout ?? TimeSpan.FromSeconds(15);
    }

    /// <inheritdoc />
    public WebSocketCloseStatus? CloseStatus => _socket.CloseStatus;

    /// <inheritdoc />
    public string? CloseDescription => _socket.CloseStatusDescription;

    /// <inheritdoc />
    public Task ConnectAsync(Uri url, CancellationToken cancellationToken) =>
        _socket.ConnectAsync(url, cancellationToken);

    /// <inheritdoc />
    public async Task SendAsync(string text, CancellationToken cancellationToken) =>
        await _socket.SendAsync(
            new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
            WebSocketMessageType.Text,
            endOfMessage: true,
            cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        while (true)
        {
            ValueWebSocketReceiveResult result;
            try
            {
                // A frame larger than the chunk arrives over several reads; the loop gathers them
                // until EndOfMessage.
                result = await _socket.ReceiveAsync(_chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (
                error is WebSocketException or IOException or OperationCanceledException &&
                !cancellationToken.IsCancellationRequested)
            {
                // Socket and I/O failures, and cancellation not requested by this caller, read as
                // a closed connection (null); a cancellation the caller did request still
                // propagates.
                return null;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            buffer.Write(_chunk, 0, result.Count);
            // The cap is checked after each chunk, so the buffer can exceed 1 MiB by up to one 16
            // KiB chunk before the throw.
            if (buffer.Length > RealtimeProtocol.MaxIncomingMessageBytes)
            {
                throw new RealtimeProtocolException(
                    $"Incoming message exceeds {RealtimeProtocol.MaxIncomingMessageBytes} bytes.");
            }

            if (result.EndOfMessage)
            {
                // GetBuffer avoids a copy but may be longer than the written data, so the length
                // is bounded explicitly.
                return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }
    }

    /// <inheritdoc />
    public async Task CloseAsync()
    {
        // After two seconds the token cancels the handshake, and the resulting cancellation
        // surfaces to the caller.
        using var cts = new CancellationTokenSource(CloseTimeout);
        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", cts.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // A close handshake would block for the peer's answer that never comes, so dispose tears the socket down
        // directly.
        _socket.Dispose();
        // Dispose never awaits anything, so it completes synchronously.
        return ValueTask.CompletedTask;
    }
}
