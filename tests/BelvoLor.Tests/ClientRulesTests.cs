/*
 * Tests client rules over stubs: HTTP answers come from a StubHandler wired in by Client.Over, and
 * the realtime socket is replaced by in-file classes that act as both factory and transport. One
 * test checks that an error body and a Retry-After header land in an ApiException. Another signs
 * in, hits a revoked-session answer first on an API call and then over a healthy realtime
 * connection, and expects the session to end each time. The rest check how realtime frames are
 * classified and read, and that a failed connect is retried instead of stopping the loop.
 */
using System.Net;
using System.Text.Json;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Tests;

public class ClientRulesTests
{
    /// <summary>
    /// A sign-in answer whose token is built from the ids t-1 and u-1, matching the tenant and user
    /// objects in the body. The triple-dollar raw string keeps the JSON braces literal, and only
    /// {{{ }}} interpolates.
    /// </summary>
    private static readonly string SignedIn =
        $$$"""{"tokens":{"access_token":"{{{StubHandler.Jwt("t-1", "u-1")}}}","refresh_token":"r-1","expires_in":900},"user":{"id":"u-1"},"tenant":{"id":"t-1","role":"agent"}}""";

    [Fact]
    public async Task An_error_answer_becomes_an_ApiException_with_its_code_details_and_retry_after()
    {
        // Every request gets the same 429 answer, so the login start must fail.
        using var sp = Client.Over(new StubHandler(_ =>
        {
            var response = StubHandler.Json(HttpStatusCode.TooManyRequests,
                """{"error":{"code":"ERR_RATE_LIMITED","message":"Slow down","details":{"limit":"5"}}}""");
            // Retry-After is sent as a 42-second delta, and the exception's RetryAfter must come
            // back as that TimeSpan.
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(42));
            return response;
        }));

        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            sp.GetRequiredService<AuthSession>().StartEmailLoginAsync("a@b.example", "en"));

        // Comparing one tuple checks all five fields at once; the detail value is the string "5"
        // taken from the details object.
        Assert.Equal((HttpStatusCode.TooManyRequests, "ERR_RATE_LIMITED", "Slow down", "5", TimeSpan.FromSeconds(42)),
            (ex.StatusCode, ex.Code, ex.Message, ex.Detail("limit"), ex.RetryAfter));
    }

    [Fact]
    public async Task A_revoked_session_on_an_api_call_ends_the_session_as_revoked()
    {
        // Requests are routed by path: only the email-verify call signs in, and every other
        // request gets a 401 with the revoked code.
        using var sp = Client.Over(new StubHandler(request => request.RequestUri!.AbsolutePath.EndsWith("email-verify")
            ? StubHandler.Json(HttpStatusCode.OK, SignedIn)
            : StubHandler.Json(HttpStatusCode.Unauthorized, """{"error":{"code":"ERR_AUTH_SESSION_REVOKED","message":"revoked"}}""")));
        var session = sp.GetRequiredService<AuthSession>();
        SignOutReason? reason = null;
        // Records the reason from SignedOut; it stays null if the session never signs out.
        session.SignedOut += (_, e) => reason = e.Reason;

        Assert.IsType<LoginResult.SignedIn>(await session.SignInWithEmailCodeAsync("a@b.example", "123456"));
        Assert.Equal("t-1", session.Claims?.TenantId);
        // The profile call only serves to reach the 401. The exception must still reach the caller
        // while the session is ended.
        var ex = await Assert.ThrowsAsync<ApiException>(() => sp.GetRequiredService<BelvoLorApi>().GetProfileAsync());

        Assert.Equal(ApiErrorCodes.AuthSessionRevoked, ex.Code);
        Assert.Equal(SignOutReason.SessionRevoked, reason);
        Assert.Equal(SessionState.SignedOut, session.State);

        // The same signal on a healthy socket ends the session, and the realtime loop reports Stopped.
        await session.SignInWithEmailCodeAsync("a@b.example", "123456");
        // Cleared so the later check sees only the reason raised through the realtime path.
        reason = null;
        // A jitter of 0 takes randomness out of the client's timing, and the same
        // RevokingTransport instance serves as both factory and transport.
        await using var realtime = new RealtimeClient(session, new RevokingTransport(),
            sp.GetRequiredService<BelvoLor.Client.BelvoLorClientOptions>(), TimeProvider.System, "t-1", jitter: 0);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // StateChanged handler.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        realtime.StateChanged += (_, state) => { if (state == RealtimeState.Stopped) stopped.TrySetResult(); };
        realtime.Start();

        // Waits at most 10 seconds, and WaitAsync throws a TimeoutException if Stopped never
        // comes.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(SignOutReason.SessionRevoked, reason);
    }

    [Fact]
    public void Control_signals_are_told_apart()
    {
        // Each frame string must parse to exactly one event, and Single fails the test otherwise.
        RealtimeSignal Signal(string frame) => RealtimeProtocol.Classify(RealtimeProtocol.ParseFrame(frame).Single());

        // Both the bare session_revoked event and an error event carrying the revoked code map to
        // the same signal, while an ordinary message event maps to None.
        Assert.Equal(RealtimeSignal.SessionRevoked, Signal("""{"event":"session_revoked"}"""));
        Assert.Equal(RealtimeSignal.SessionRevoked, Signal("""{"event":"error","data":{"code":"ERR_AUTH_SESSION_REVOKED"}}"""));
        Assert.Equal(RealtimeSignal.Maintenance, Signal("""{"event":"error","data":{"code":"ERR_MAINTENANCE_MODE"}}"""));
        Assert.Equal(RealtimeSignal.Unauthorized, Signal("""{"event":"error","data":{"code":"ERR_UNAUTHORIZED"}}"""));
        Assert.Equal(RealtimeSignal.OtherError, Signal("""{"event":"error","data":{"code":"ERR_OTHER"}}"""));
        Assert.Equal(RealtimeSignal.None, Signal("""{"event":"message.new","data":{"id":"m"},"room":"conversation:c"}"""));
    }

    [Fact]
    public void Event_readers_keep_the_flags_the_desktop_reads()
    {
        RealtimeEvent Event(string frame) => RealtimeProtocol.ParseFrame(frame).Single();

        // A JSON boolean mention counts, like the string form.
        Assert.True(Event("""{"event":"notification.new","data":{"id":"n","metadata":{"mention":true}}}""").ToNotification()!.IsMention);
        // A team event is valid with both channel_id and user_id, and not valid with channel_id
        // alone.
        Assert.True(Event("""{"event":"team.read","data":{"channel_id":"c","user_id":"u"}}""").ToTeamChatEvent()!.IsValid);
        Assert.False(Event("""{"event":"team.chat.message","data":{"channel_id":"c"}}""").ToTeamChatEvent()!.IsValid);
        Assert.Equal("Hi", Event("""{"event":"copilot.suggestion","data":{"text":"Hi","id":"s"}}""").ToCopilotSuggestion()!.Text);
    }

    [Fact]
    public async Task The_realtime_loop_backs_off_and_retries_after_a_failed_connect()
    {
        // Every HTTP call answers with the sign-in body, so only the socket connect fails.
        using var sp = Client.Over(new StubHandler(_ => StubHandler.Json(HttpStatusCode.OK, SignedIn)));
        var session = sp.GetRequiredService<AuthSession>();
        await session.SignInWithEmailCodeAsync("a@b.example", "123456");
        var transports = new FailingTransports();
        await using var realtime = new RealtimeClient(session, transports, sp.GetRequiredService<BelvoLor.Client.BelvoLorClientOptions>(),
            TimeProvider.System, "t-1", jitter: 0);

        realtime.Start();
        // Getting past this wait shows the loop called Create a second time after the first
        // connect threw.
        await transports.SecondAttempt.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // After the failure the loop must still be running, not Stopped.
        Assert.NotEqual(RealtimeState.Stopped, realtime.State);
    }

    /// <summary>A connection that delivers an event, so it counts as healthy, then the server's session_revoked.</summary>
    private sealed class RevokingTransport : IRealtimeTransportFactory, IRealtimeTransport
    {
        /// <summary>
        /// A normal message comes first so the connection counts as healthy, then the revoke frame.
        /// </summary>
        private readonly Queue<string> _frames = new(
            ["""{"event":"message.new","data":{"id":"m"},"room":"conversation:c"}""", """{"event":"session_revoked"}"""]);
        /// <summary>
        /// Create returns the same instance every time, so all connections share one frame queue.
        /// </summary>
        public IRealtimeTransport Create() => this;
        public System.Net.WebSockets.WebSocketCloseStatus? CloseStatus => null;
        public string CloseDescription => string.Empty;
        public Task ConnectAsync(Uri url, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task SendAsync(string text, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<string> ReceiveAsync(CancellationToken cancellationToken) => Task.FromResult(_frames.Dequeue());
        public Task CloseAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Every connect fails, and closing a never-opened socket throws, as ClientWebSocket does.</summary>
    private sealed class FailingTransports : IRealtimeTransportFactory, IRealtimeTransport
    {
        /// <summary>
        /// Counts Create calls; Interlocked keeps the count correct if the loop calls from another
        /// thread.
        /// </summary>
        private int _created;
        public TaskCompletionSource SecondAttempt { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IRealtimeTransport Create()
        {
            // Completes only on the second call. Later calls pass by, and TrySetResult does not
            // throw on a completed source.
            if (Interlocked.Increment(ref _created) == 2) SecondAttempt.TrySetResult();
            return this;
        }
        public System.Net.WebSockets.WebSocketCloseStatus? CloseStatus => null;
        public string CloseDescription => string.Empty;
        /// <summary>
        /// Throws synchronously instead of returning a faulted task, so the failure surfaces at the
        /// call itself.
        /// </summary>
        public Task ConnectAsync(Uri url, CancellationToken cancellationToken) => throw new HttpRequestException("refused");
        public Task SendAsync(string text, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<string> ReceiveAsync(CancellationToken cancellationToken) => Task.FromResult<string>(null!);
        /// <summary>
        /// Returns a faulted task rather than throwing, so the failure surfaces only when the close
        /// is awaited.
        /// </summary>
        public Task CloseAsync() => Task.FromException(new ObjectDisposedException("socket"));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
