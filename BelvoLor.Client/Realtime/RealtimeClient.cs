/*
 * Keeps one realtime connection alive for an authenticated session and reports its state through
 * events. When a connection drops, it reconnects with capped exponential backoff plus jitter.
 * Start runs a background loop, RunAsync, which opens a Connection through RunConnectionAsync and
 * reads frames until a close or a server signal produces an Outcome. It then picks a delay from
 * that outcome and waits, unless ReconnectNow ends the wait early. The public setters record the
 * wanted conversation room, team room and idle flag under _gate and forward them to the live
 * Connection, and each new connection rejoins from those fields. Each Connection owns an outgoing
 * queue that a single writer drains within a per-minute send budget.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using BelvoLor.Client.Auth;

namespace BelvoLor.Client.Realtime;


/// <summary>
/// The wanted rooms and idle flag outlive any single connection. A non-null expectedTenantId makes
/// a token for another tenant fail the attempt. jitter is the fraction of each delay that may be
/// added on top, and 0 or less turns it off.
/// </summary>
public sealed class RealtimeClient(
    AuthSession session,
    IRealtimeTransportFactory transports,
    BelvoLorClientOptions options,
    TimeProvider time,
    string? expectedTenantId,
    double jitter = 0.2,
    IRealtimeTrace? trace = null) : IAsyncDisposable
{
    /// <summary>
    /// Sliding one-minute cap on the frames a Connection sends, the auth frame included; BudgetWait
    /// enforces it.
    /// </summary>
    internal const int SendBudgetPerMinute = 100;

    /// <summary>
    /// Indexed by the consecutive attempt count and clamped at the last entry, so the sixth and
    /// every later consecutive attempt waits 30 seconds before jitter.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(16),
        TimeSpan.FromSeconds(30)
    ];

    /// <summary>
    /// A connection is marked Connected after surviving this long, or sooner if an event arrives on
    /// it.
    /// </summary>
    private static readonly TimeSpan HealthyAfter = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaintenanceDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PolicyCloseDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TypingThrottle = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ActiveThrottle = TimeSpan.FromSeconds(30);

    private readonly AuthSession _session = session;
    private readonly IRealtimeTransportFactory _transports = transports;
    private readonly Uri _url = options.WebSocketUrl;
    private readonly TimeProvider _time = time;
    private readonly string? _expectedTenantId = expectedTenantId;
    private readonly double _jitter = jitter;
    private readonly IRealtimeTrace _trace = trace ?? NullRealtimeTrace.Instance;
    /// <summary>
    /// Guards the client's shared fields; events are raised and connection calls made only after it
    /// is released.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Last typing.start timestamp per conversation id, taken from TimeProvider.GetTimestamp, used
    /// for the three-second throttle.
    /// </summary>
    private readonly Dictionary<string, long> _lastTypingSentAt = [];
    private Task? _loop;
    /// <summary>
    /// Set only after the auth frame has gone out and cleared when that connection's read ends;
    /// while it is null, the setters only record the wanted state.
    /// </summary>
    private Connection? _connection;
    private RealtimeState _state;
    private string? _conversationRoom;
    private string? _teamRoom;
    private bool _idle;
    private long? _lastActiveSentAt;
    /// <summary>
    /// ReconnectNow completes this to cut a backoff wait short; WaitAsync installs a fresh one
    /// before every wait.
    /// </summary>
    private TaskCompletionSource _wakeUp = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event EventHandler<RealtimeState>? StateChanged;

    public event EventHandler<IReadOnlyList<RealtimeEvent>>? EventsReceived;

    public event EventHandler? Resynchronize;

    /// <summary>
    /// Raised with the jittered delay each time a backoff wait begins.
    /// </summary>
    internal event Action<TimeSpan>? BackoffScheduled;

    public RealtimeState State
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Launches the loop at most once; after Stop, the cancelled token source keeps Start from
    /// running again.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loop is not null || _stop.IsCancellationRequested)
            {
                return;
            }

            _loop = Task.Run(() => RunAsync(_stop.Token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_stop.IsCancellationRequested)
            {
                return;
            }
        }

        // Cancelling ends the current wait or connection; the loop's finally sets Stopped again,
        // which SetState ignores as a repeat.
        _stop.Cancel();
        SetState(RealtimeState.Stopped);
    }

    /// <summary>
    /// Takes effect only while the loop is waiting: WaitAsync replaces the source before each wait,
    /// so a completion made during a connection is discarded.
    /// </summary>
    public void ReconnectNow()
    {
        TaskCompletionSource wakeUp;
        lock (_gate)
        {
            wakeUp = _wakeUp;
        }

        wakeUp.TrySetResult();
    }

    public void SetActiveConversation(string? conversationId)
    {
        var room = conversationId is null ? null : ConversationRoom(conversationId);
        if (room is not null && !RealtimeProtocol.IsValidRoom(room))
        {
            throw new ArgumentException($"Invalid conversation id '{conversationId}'.", nameof(conversationId));
        }

        Connection? connection;
        string? previous;
        lock (_gate)
        {
            if (_conversationRoom == room)
            {
                return;
            }

            previous = _conversationRoom;
            _conversationRoom = room;
            connection = _connection;
        }

        // The room is swapped under the lock and the leave and join frames go out after it. With
        // no live connection nothing is sent, and RunConnectionAsync joins the stored room on the
        // next connect.
        if (previous is not null)
        {
            // Connection.Leave and Join skip rooms already left or joined, so repeated calls send
            // no duplicate frames.
            connection?.Leave(previous);
        }

        if (room is not null)
        {
            connection?.Join(room);
        }
    }

    /// <summary>
    /// Same flow as SetActiveConversation, for a single team room named team:&lt;id&gt;.
    /// </summary>
    public void SetActiveTeamChannel(string? channelId)
    {
        var room = channelId is null ? null : $"team:{channelId}";
        if (room is not null && !RealtimeProtocol.IsValidRoom(room))
        {
            throw new ArgumentException($"Invalid channel id '{channelId}'.", nameof(channelId));
        }

        Connection? connection;
        string? previous;
        lock (_gate)
        {
            if (_teamRoom == room)
            {
                return;
            }

            previous = _teamRoom;
            _teamRoom = room;
            connection = _connection;
        }

        if (previous is not null)
        {
            connection?.Leave(previous);
        }

        if (room is not null)
        {
            connection?.Join(room);
        }
    }

    /// <summary>
    /// Sends only when this conversation is the active one and its join went out on the live
    /// connection. Example: calls at 0 s, 1 s and 3.5 s send at 0 s and 3.5 s.
    /// </summary>
    public void NotifyTyping(string conversationId)
    {
        var room = ConversationRoom(conversationId);
        Connection? connection;
        lock (_gate)
        {
            connection = _connection;
            if (connection is null || _conversationRoom != room || !connection.IsJoined(room))
            {
                return;
            }

            if (_lastTypingSentAt.TryGetValue(conversationId, out var last) &&
                _time.GetElapsedTime(last) < TypingThrottle)
            {
                return;
            }

            _lastTypingSentAt[conversationId] = _time.GetTimestamp();
        }

        // Droppable: typing.start is shed under budget pressure.
        var frame = RealtimeProtocol.ClientFrame("typing.start", new Dictionary<string, string>
        {
            ["conversation_id"] = conversationId,
            ["sender_type"] = "agent"
        }, room);
        connection.Enqueue(frame, droppable: true);
    }

    /// <summary>
    /// agent.idle is sent once per change to idle. agent.active is sent on every change back from
    /// idle, and the very first active call sends because no timestamp exists yet. Further active
    /// calls while already active are throttled to one per 30 seconds.
    /// </summary>
    public void SetIdle(bool idle)
    {
        Connection? connection;
        string eventName;
        lock (_gate)
        {
            connection = _connection;
            if (idle)
            {
                if (_idle)
                {
                    return;
                }

                _idle = true;
                eventName = "agent.idle";
            }
            else
            {
                if (!_idle && _lastActiveSentAt is { } last &&
                    _time.GetElapsedTime(last) < ActiveThrottle)
                {
                    return;
                }

                _idle = false;
                _lastActiveSentAt = _time.GetTimestamp();
                eventName = "agent.active";
            }
        }

        // Without a live connection the frame is not sent. The idle flag is still stored, so the
        // next connect replays agent.idle, but a missed agent.active is not replayed.
        connection?.Enqueue(RealtimeProtocol.ClientFrame(eventName, null, null), droppable: false);
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        Task? loop;
        lock (_gate)
        {
            loop = _loop;
        }

        if (loop is not null)
        {
            try
            {
                // Waits at most five seconds for the loop; a timeout or a loop exception is
                // swallowed so disposal does not throw.
                await loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Why a connection ended; RunAsync maps each kind to a state change and a minimum delay.
    /// </summary>
    private enum OutcomeKind
    {
        Failed,
        Closed,
        PolicyClose,
        Unauthorized,
        Revoked,
        Maintenance,
        SessionEnded
    }

    /// <summary>
    /// Token holds the rejected access token, and only the Unauthorized outcome sets it.
    /// RunConnectionAsync fills ReceivedEvents after the read ends. ToString prints only Kind,
    /// which keeps the token out of any text built from an outcome.
    /// </summary>
    private sealed record Outcome(OutcomeKind Kind, string? Token = null)
    {
        public bool ReceivedEvents { get; init; }

        public override string ToString() => $"Outcome {{ Kind = {Kind} }}";
    }

    /// <summary>
    /// One transport attempt. Its cancellation source is linked to the client's stop token and is
    /// cancelled when the read ends or a send fails, which stops the writer, the heartbeat and the
    /// health timer together.
    /// </summary>
    private sealed class Connection(
        IRealtimeTransport transport,
        TimeProvider time,
        CancellationTokenSource cancellation)
    {
        private readonly Channel<Outgoing> _outgoing = Channel.CreateUnbounded<Outgoing>(
            new UnboundedChannelOptions { SingleReader = true });
        /// <summary>
        /// Rooms joined on this transport, so each join or leave frame is queued only on a real
        /// change.
        /// </summary>
        private readonly HashSet<string> _joined = [];
        /// <summary>
        /// Send timestamps from the last minute, oldest first, used by BudgetWait.
        /// </summary>
        private readonly Queue<long> _sentAt = new();
        private readonly Lock _gate = new();
        /// <summary>
        /// Flags set to 1 with Interlocked.Exchange, so only the first caller sees the change from
        /// 0.
        /// </summary>
        private int _receivedEvent;
        private int _healthy;

        public IRealtimeTransport Transport { get; } = transport;

        public CancellationToken Token => cancellation.Token;

        public bool ReceivedEvents => Volatile.Read(ref _receivedEvent) == 1;

        /// <summary>
        /// True only on the first call for this connection, which lets ReadAsync mark it healthy
        /// once on its first event.
        /// </summary>
        public bool MarkReceivedEvent() => Interlocked.Exchange(ref _receivedEvent, 1) == 0;

        public bool TryMarkHealthy() => Interlocked.Exchange(ref _healthy, 1) == 0;

        public bool IsJoined(string room)
        {
            lock (_gate)
            {
                return _joined.Contains(room);
            }
        }

        public void Join(string room)
        {
            lock (_gate)
            {
                if (!_joined.Add(room))
                {
                    return;
                }
            }

            Enqueue(RealtimeProtocol.ClientFrame("join", room, null), droppable: false);
        }

        public void Leave(string room)
        {
            lock (_gate)
            {
                if (!_joined.Remove(room))
                {
                    return;
                }
            }

            Enqueue(RealtimeProtocol.ClientFrame("leave", room, null), droppable: false);
        }

        /// <summary>
        /// Frames queued before RunWriterAsync starts, such as the initial joins, stay in the
        /// channel and go out in order once it runs.
        /// </summary>
        public void Enqueue(string frame, bool droppable)
        {
            _outgoing.Writer.TryWrite(new Outgoing(frame, droppable));
        }

        public void RecordSend()
        {
            lock (_gate)
            {
                _sentAt.Enqueue(time.GetTimestamp());
            }
        }

        /// <summary>
        /// Sole reader of the queue; it sends frames in order while keeping the send budget.
        /// </summary>
        public async Task RunWriterAsync()
        {
            var token = cancellation.Token;
            try
            {
                await foreach (var item in _outgoing.Reader.ReadAllAsync(token).ConfigureAwait(false))
                {
                    var wait = BudgetWait();
                    // When the budget is used up, a droppable frame is discarded and the next one
                    // is checked; other frames wait for room.
                    if (wait > TimeSpan.Zero && item.Droppable)
                    {
                        // Lowest-priority frames are shed rather than queued when the
                        // budget is exhausted.
                        continue;
                    }

                    // Rechecks after each delay, since the wait is computed from the oldest send,
                    // which may only just have aged out.
                    while (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait, time, token).ConfigureAwait(false);
                        wait = BudgetWait();
                    }

                    await transport.SendAsync(item.Frame, token).ConfigureAwait(false);
                    RecordSend();
                }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // A send failure cancels the connection, and the close registered on its token
                // ends the read in ReadAsync. Exceptions raised after cancellation propagate and
                // are swallowed by Quietly.
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Drops sends older than a minute. It returns zero while under the budget, otherwise the
        /// time until the oldest remaining send turns a minute old. Example: 100 sends with the
        /// oldest 45 s ago gives a 15 s wait.
        /// </summary>
        private TimeSpan BudgetWait()
        {
            var window = TimeSpan.FromMinutes(1);
            lock (_gate)
            {
                while (_sentAt.Count > 0 && time.GetElapsedTime(_sentAt.Peek()) >= window)
                {
                    _sentAt.Dequeue();
                }

                return _sentAt.Count < SendBudgetPerMinute
                    ? TimeSpan.Zero
                    : window - time.GetElapsedTime(_sentAt.Peek());
            }
        }

        private sealed record Outgoing(string Frame, bool Droppable);
    }

    /// <summary>
    /// attempt counts attempts since the last connection that received events. renewedThisCycle
    /// allows one token renewal per such cycle, so a token rejected again after renewal is not
    /// renewed repeatedly.
    /// </summary>
    private async Task RunAsync(CancellationToken stop)
    {
        var attempt = 0;
        var renewedThisCycle = false;
        var firstAttempt = true;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Unavailable and Maintenance stay visible through the following attempts until a
                // connection turns healthy, rather than being overwritten by Reconnecting.
                if (firstAttempt || State is not (RealtimeState.Unavailable or RealtimeState.Maintenance))
                {
                    SetState(firstAttempt ? RealtimeState.Connecting : RealtimeState.Reconnecting);
                }

                firstAttempt = false;
                var outcome = await RunConnectionAsync(stop).ConfigureAwait(false);
                if (stop.IsCancellationRequested)
                {
                    break;
                }

                // Only a connection that delivered events resets the backoff and the renewal
                // allowance; connecting and authenticating alone do not.
                if (outcome.ReceivedEvents)
                {
                    attempt = 0;
                    renewedThisCycle = false;
                }

                var minimumDelay = TimeSpan.Zero;
                switch (outcome.Kind)
                {
                    case OutcomeKind.SessionEnded:
                        return;

                    case OutcomeKind.Revoked:
                        if (!stop.IsCancellationRequested)
                        {
                            _session.EndSession(SignOutReason.SessionRevoked);
                        }

                        return;

                    case OutcomeKind.Unauthorized:
                        // The first rejection in a cycle renews the token and retries after the
                        // normal backoff. A second rejection reports Unavailable and waits at
                        // least the 30 s cap.
                        if (renewedThisCycle)
                        {
                            SetState(RealtimeState.Unavailable);
                            minimumDelay = Backoff[^1];
                        }
                        else
                        {
                            renewedThisCycle = true;
                            try
                            {
                                await _session.RenewAfterUnauthorizedAsync(outcome.Token, stop).ConfigureAwait(false);
                            }
                            catch (SessionExpiredException)
                            {
                                // An expired session ends the loop like SessionEnded. Any other
                                // renewal failure is ignored, and the attempt is retried after the
                                // backoff.
                                return;
                            }
                            catch (Exception) when (!stop.IsCancellationRequested)
                            {
                            }
                        }

                        break;

                    case OutcomeKind.Maintenance:
                        SetState(RealtimeState.Maintenance);
                        minimumDelay = MaintenanceDelay;
                        break;

                    case OutcomeKind.PolicyClose:
                        minimumDelay = PolicyCloseDelay;
                        break;
                }

                // Example: attempt 2 after a PolicyClose gives max(4 s, 30 s) = 30 s, and a jitter
                // of 0.2 then adds up to 6 s.
                var delay = Backoff[Math.Min(attempt, Backoff.Length - 1)];
                attempt++;
                delay = delay > minimumDelay ? delay : minimumDelay;
                if (State is not (RealtimeState.Unavailable or RealtimeState.Maintenance))
                {
                    SetState(RealtimeState.Reconnecting);
                }

                // WaitAsync throws once stopped, and the catch below absorbs that.
                await WaitAsync(WithJitter(delay), stop).ConfigureAwait(false);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested)
        {
        }
        finally
        {
            // Reached after Stop or after the session ends or is revoked, also from a healthy
            // connection: no connection or reconnect remains, so the state is Stopped.
            SetState(RealtimeState.Stopped);
        }
    }

    /// <summary>
    /// Runs one connection from token fetch to close and reports how it ended. Only connect and
    /// auth happen before the connection is published to the setters, so no queued frame can
    /// precede the auth frame.
    /// </summary>
    private async Task<Outcome> RunConnectionAsync(CancellationToken stop)
    {
        string token;
        try
        {
            token = await _session.GetAccessTokenAsync(stop).ConfigureAwait(false);
        }
        catch (SessionExpiredException)
        {
            return new Outcome(OutcomeKind.SessionEnded);
        }
        catch (Exception) when (!stop.IsCancellationRequested)
        {
            return new Outcome(OutcomeKind.Failed);
        }

        var claims = JwtClaims.TryParse(token);
        // With an expected tenant set, a token that does not parse or names another tenant fails
        // the attempt before any transport is created, and the attempt is retried with backoff.
        if (_expectedTenantId is not null && claims?.TenantId != _expectedTenantId)
        {
            return new Outcome(OutcomeKind.Failed);
        }

        // The per-user room needs both claims; without them no user room is joined.
        var userRoom = claims?.TenantId is { } tid && claims.UserId is { } uid
            ? $"tenant:{tid}:user:{uid}"
            : null;

        var transport = _transports.Create();

        // Linked to stop, so Stop also cancels this connection; it is disposed when the method
        // returns.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var connection = new Connection(transport, _time, cancellation);
        try
        {
            try
            {
                _trace.Note($"connect {_url.Host}{_url.AbsolutePath}");
                await transport.ConnectAsync(_url, cancellation.Token).ConfigureAwait(false);

                // Authentication is always the first frame and is never queued.
                await transport.SendAsync(RealtimeProtocol.AuthFrame(token), cancellation.Token).ConfigureAwait(false);

                // The auth frame counts against the send budget.
                connection.RecordSend();
                _trace.Note("auth frame sent");
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                return new Outcome(OutcomeKind.Failed);
            }

            // Cancelling the connection token closes the transport. ReceiveAsync is called with no
            // token, so this close is how cancellation reaches the read.
            using var registered = cancellation.Token.Register(() => transport.CloseAsync());
            string? conversationRoom;
            string? teamRoom;
            bool idle;
            lock (_gate)
            {
                // Publishing the connection and reading the wanted state happen under one lock. A
                // setter therefore either changes the fields before this snapshot or sees the
                // connection and sends its own join or leave.
                _connection = connection;
                conversationRoom = _conversationRoom;
                teamRoom = _teamRoom;
                idle = _idle;
            }

            // Both tasks run until the connection token is cancelled, and the cleanup awaits them
            // quietly.
            var healthy = MarkHealthyAfterDelayAsync(connection);
            var heartbeat = RunHeartbeatAsync(connection);
            if (userRoom is not null && RealtimeProtocol.IsValidRoom(userRoom))
            {
                connection.Join(userRoom);
                _trace.Frame(RealtimeDirection.Outgoing, "join", userRoom, userRoom.Length, "user room");
            }
            else
            {
                _trace.Note("no user room (token without tenant_id/user_id)");
            }

            if (conversationRoom is not null)
            {
                connection.Join(conversationRoom);
                _trace.Frame(RealtimeDirection.Outgoing, "join", conversationRoom, conversationRoom.Length, "conversation room");
            }

            if (teamRoom is not null)
            {
                connection.Join(teamRoom);
                _trace.Frame(RealtimeDirection.Outgoing, "join", teamRoom, teamRoom.Length, "team room");
            }

            if (idle)
            {
                connection.Enqueue(RealtimeProtocol.ClientFrame("agent.idle", null, null), droppable: false);
            }

            // The writer starts after the initial joins and agent.idle are queued, so those go out
            // right after the auth frame, ahead of later frames.
            var writer = connection.RunWriterAsync();
            Outcome read;
            try
            {
                read = await ReadAsync(connection, token).ConfigureAwait(false);
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared only if it is still this connection. Then everything tied to the
                    // connection is cancelled and awaited, with the exceptions swallowed.
                    if (ReferenceEquals(_connection, connection))
                    {
                        _connection = null;
                    }
                }

                cancellation.Cancel();
                await Task.WhenAll(Quietly(writer), Quietly(heartbeat), Quietly(healthy)).ConfigureAwait(false);
            }

            // Carries over whether any event arrived, which RunAsync uses to reset the backoff.
            return read with { ReceivedEvents = connection.ReceivedEvents };
        }
        finally
        {
            // A transport whose connect failed, or whose peer never answers the close, throws
            // here; that must not replace the outcome and end the loop, so the close is quiet.
            await Quietly(transport.CloseAsync()).ConfigureAwait(false);
            await transport.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<Outcome> ReadAsync(Connection connection, string token)
    {
        while (true)
        {
            string? message;
            try
            {
                // Reads until the transport closes or a frame carries a session signal. A protocol
                // error counts as Failed and any other receive error as Closed.
                message = await connection.Transport.ReceiveAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (RealtimeProtocolException)
            {
                return new Outcome(OutcomeKind.Failed);
            }
            catch (Exception)
            {
                return new Outcome(OutcomeKind.Closed);
            }

            if (message is null)
            {
                // A null message means the peer closed. Policy-violation and message-too-big close
                // codes get the longer PolicyClose delay.
                return connection.Transport.CloseStatus is WebSocketCloseStatus status and
                    (WebSocketCloseStatus.PolicyViolation or WebSocketCloseStatus.MessageTooBig)
                    ? new Outcome(OutcomeKind.PolicyClose)
                    : new Outcome(OutcomeKind.Closed);
            }

            List<RealtimeEvent>? events = null;
            Outcome? outcome = null;
            // One frame may hold several envelopes. The first signal stops the scan, but events
            // before it in the same frame are still delivered.
            foreach (var envelope in RealtimeProtocol.ParseFrame(message))
            {
                _trace.Frame(RealtimeDirection.Incoming, envelope.Event, envelope.Room, message.Length, envelope.Data.FieldNames());
                switch (RealtimeProtocol.Classify(envelope))
                {
                    case RealtimeSignal.Unauthorized:
                        outcome = new Outcome(OutcomeKind.Unauthorized, token);
                        break;
                    case RealtimeSignal.SessionRevoked:
                        outcome = new Outcome(OutcomeKind.Revoked);
                        break;
                    case RealtimeSignal.Maintenance:
                        outcome = new Outcome(OutcomeKind.Maintenance);
                        break;
                    case RealtimeSignal.OtherError:
                        // Ignored without closing.
                        break;
                    default:
                        events ??= [];
                        events.Add(envelope);
                        break;
                }

                if (outcome is not null)
                {
                    break;
                }
            }

            if (events is not null)
            {
                // The first event on a connection marks it healthy at once, ahead of the
                // three-second timer.
                if (connection.MarkReceivedEvent())
                {
                    MarkHealthy(connection);
                }

                // Handlers run on the read loop, so the next receive waits until they return.
                EventsReceived?.Invoke(this, events);
            }

            if (outcome is not null)
            {
                return outcome;
            }
        }
    }

    private async Task MarkHealthyAfterDelayAsync(Connection connection)
    {
        // If the connection is cancelled within three seconds the delay throws, so a connection
        // that drops early never reaches Connected through this timer.
        await Task.Delay(HealthyAfter, _time, connection.Token).ConfigureAwait(false);
        MarkHealthy(connection);
    }

    /// <summary>
    /// Acts only for the live connection and only once per connection, whichever of the timer and
    /// the first event comes first. It sets Connected and then raises Resynchronize.
    /// </summary>
    private void MarkHealthy(Connection connection)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_connection, connection))
            {
                return;
            }
        }

        if (!connection.TryMarkHealthy())
        {
            return;
        }

        SetState(RealtimeState.Connected);
        Resynchronize?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Queues a non-droppable heartbeat every two minutes until the connection token cancels the
    /// delay.
    /// </summary>
    private async Task RunHeartbeatAsync(Connection connection)
    {
        while (true)
        {
            await Task.Delay(HeartbeatInterval, _time, connection.Token).ConfigureAwait(false);
            connection.Enqueue(RealtimeProtocol.ClientFrame("agent.heartbeat", null, null), droppable: false);
            _trace.Frame(RealtimeDirection.Outgoing, "agent.heartbeat", null, 0, string.Empty);
        }
    }

    /// <summary>
    /// Returns on timeout or on ReconnectNow, whichever comes first. The stop token also cancels
    /// the timeout, and the check afterwards turns a stop into an exception for RunAsync.
    /// </summary>
    private async Task WaitAsync(TimeSpan delay, CancellationToken stop)
    {
        TaskCompletionSource wakeUp;
        lock (_gate)
        {
            _wakeUp = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wakeUp = _wakeUp;
        }

        var timeout = Task.Delay(delay, _time, stop);
        BackoffScheduled?.Invoke(delay);
        await Task.WhenAny(timeout, wakeUp.Task).ConfigureAwait(false);
        stop.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Adds a random extra of up to jitter times the delay. Example: 8 s with jitter 0.2 gives
    /// between 8 s and 9.6 s.
    /// </summary>
    private TimeSpan WithJitter(TimeSpan delay)
    {
        return _jitter <= 0
            ? delay
            : delay + TimeSpan.FromTicks((long)(delay.Ticks * _jitter * Random.Shared.NextDouble()));
    }

    /// <summary>
    /// Ignores repeats, so StateChanged fires only on real changes, and it is raised outside the
    /// lock.
    /// </summary>
    private void SetState(RealtimeState state)
    {
        lock (_gate)
        {
            if (_state == state)
            {
                return;
            }

            _state = state;
        }

        _trace.Note($"state {state}");

        StateChanged?.Invoke(this, state);
    }

    private static string ConversationRoom(string conversationId) => $"conversation:{conversationId}";

    /// <summary>
    /// Awaits the task and discards any exception, cancellation included.
    /// </summary>
    private static async Task Quietly(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
