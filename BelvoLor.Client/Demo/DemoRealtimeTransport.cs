/*
 * Gives clients an in-process realtime connection to DemoApiHandler. The factory optionally starts
 * the server's simulated traffic and hands out transports. On connect, each transport registers
 * with the server and must receive an auth frame within ten seconds of server time, or it is
 * rejected. After auth, client frames join or leave rooms and are reported to the server, while
 * server frames arrive through Deliver. Deliver filters them by tenant and joined room into a
 * channel that ReceiveAsync drains.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Erzeugt prozessinterne Echtzeitverbindungen zum Demo-Server.
/// </summary>
/// <param name="server">Der Mock-Server.</param>
/// <param name="simulateTraffic">
/// Ob der Server beim Erzeugen einer Verbindung simulierten Besucherverkehr startet.
/// </param>
public sealed class DemoRealtimeTransportFactory(
    DemoApiHandler server,
    bool simulateTraffic = true) : IRealtimeTransportFactory
{
    public IRealtimeTransport Create()
    {
        if (simulateTraffic)
        {
            // Runs again on every Create while enabled, before the transport exists.
            server.EnsureTrafficSimulation();
        }

        return new DemoRealtimeTransport(server);
    }
}

internal sealed class DemoRealtimeTransport(DemoApiHandler server) : IRealtimeTransport
{
    private static readonly TimeSpan AuthDeadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Unbounded, so TryWrite fails only after End has completed the writer, and later frames are
    /// then dropped.
    /// </summary>
    private readonly Channel<string> _inbound = Channel.CreateUnbounded<string>();
    private readonly HashSet<string> _rooms = [];
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _authDeadline = new();
    private string? _userId;
    private string? _tenantId;

    /// <summary>
    /// Always null; the end of the stream shows only as ReceiveAsync returning null.
    /// </summary>
    public WebSocketCloseStatus? CloseStatus => null;

    public string? CloseDescription => null;

    /// <summary>
    /// url and the token are ignored. The deadline task runs unawaited until an auth frame or End
    /// cancels it.
    /// </summary>
    public Task ConnectAsync(Uri url, CancellationToken cancellationToken)
    {
        server.Register(this);
        _ = EnforceAuthDeadlineAsync();
        return Task.CompletedTask;
    }

    public Task SendAsync(string text, CancellationToken cancellationToken)
    {
        // Invalid JSON makes Parse throw to the caller.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;

        if (root.TryGetProperty("type", out var type) && type.GetString() == "auth")
        {
            // Any auth frame stops the deadline, even when its token then fails.
            _authDeadline.Cancel();
            if (server.ValidateRealtimeToken(root.GetProperty("token").GetString() ?? string.Empty) is not { } identity)
            {
                Reject("invalid token");
                return Task.CompletedTask;
            }

            lock (_gate)
            {
                _userId = identity.UserId;
                _tenantId = identity.TenantId;
            }

            return Task.CompletedTask;
        }

        string? userId;
        string? tenantId;
        lock (_gate)
        {
            userId = _userId;
            tenantId = _tenantId;
        }

        // Any non-auth frame before a successful auth ends the connection.
        if (userId is null)
        {
            Reject("auth frame expected");
            return Task.CompletedTask;
        }

        var eventName = root.TryGetProperty("event", out var evt) ? evt.GetString() : null;
        var room = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String
            ? data.GetString()
            : null;
        // Checked outside the lock because CanJoin may call the server.
        var admissible = eventName == "join" && room is not null && CanJoin(room, tenantId!, userId);
        lock (_gate)
        {
            switch (eventName)
            {
                case "join" when admissible:
                    _rooms.Add(room!);
                    break;
                case "leave" when room is not null:
                    _rooms.Remove(room);
                    break;
            }
        }

        // Recorded for every authenticated frame, including refused joins, with ? when event is
        // missing.
        server.RecordClientEvent(eventName ?? "?");
        return Task.CompletedTask;
    }

    public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // After End, frames already buffered are still returned, then ChannelClosedException
            // yields null.
            return await _inbound.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    public Task CloseAsync()
    {
        End();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        End();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A null room means tenant-wide. Before auth, _tenantId is null, so frames are dropped.
    /// </summary>
    internal void Deliver(string frame, string tenantId, string? room)
    {
        lock (_gate)
        {
            if (_tenantId != tenantId || (room is not null && !_rooms.Contains(room)))
            {
                return;
            }
        }

        _inbound.Writer.TryWrite(frame);
    }

    internal void Drop() => End();

    /// <summary>
    /// Benutzerraum des eigenen Mandanten, Raum einer Konversation oder Raum eines
    /// Teams, in dem der Benutzer Mitglied ist.
    /// </summary>
    private bool CanJoin(string room, string tenantId, string userId) =>
        room == "tenant:" + tenantId + ":user:" + userId ||
        room.StartsWith("conversation:", StringComparison.Ordinal) ||
        (room.StartsWith("team:", StringComparison.Ordinal) &&
         server.IsTeamMember(room["team:".Length..], tenantId, userId));

    private async Task EnforceAuthDeadlineAsync()
    {
        try
        {
            // Uses the TimeProvider overload, so the ten seconds pass on server.Time.
            await Task.Delay(AuthDeadline, server.Time, _authDeadline.Token).ConfigureAwait(false);
            Reject("auth frame expected");
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Reject(string message)
    {
        // The error frame is written before End completes the channel, so the reader gets it and
        // then null.
        _inbound.Writer.TryWrite(
            $$"""{"data":{"code":"ERR_UNAUTHORIZED","message":"{{message}}"},"event":"error"}""" + "\n");
        End();
    }

    /// <summary>
    /// Can run repeatedly through close, dispose, reject or Drop. TryComplete and Cancel do nothing
    /// on repeat, but Unregister is called each time.
    /// </summary>
    private void End()
    {
        _inbound.Writer.TryComplete();
        _authDeadline.Cancel();
        server.Unregister(this);
    }
}
