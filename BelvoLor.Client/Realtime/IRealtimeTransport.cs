using System.Net.WebSockets;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// WebSocket text transport used by the realtime channel client.
/// </summary>
public interface IRealtimeTransport : IAsyncDisposable
{
    /// <summary>
    /// WebSocket close status reported by the peer.
    /// Null until the transport observed a close frame.
    /// </summary>
    WebSocketCloseStatus? CloseStatus { get; }

    /// <summary>
    /// Close description reported by the peer.
    /// </summary>
    string CloseDescription { get; }

    /// <summary>Connects to the realtime WebSocket URL.</summary>
    Task ConnectAsync(Uri url, CancellationToken cancellationToken);

    /// <summary>Sends one UTF-8 text frame.</summary>
    Task SendAsync(string text, CancellationToken cancellationToken);

    /// <summary>Receives one complete UTF-8 text frame.</summary>
    Task<string> ReceiveAsync(CancellationToken cancellationToken);

    /// <summary>Sends a normal WebSocket close frame.</summary>
    Task CloseAsync();
}

/// <summary>
/// Creates WebSocket transports for the realtime channel client.
/// </summary>
public interface IRealtimeTransportFactory
{
    /// <summary>Creates a transport instance for one realtime connection.</summary>
    IRealtimeTransport Create();
}
