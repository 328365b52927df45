/*
 * Exercises AuthSession and BelvoLorApi against the demo server. It covers email-code and password
 * sign-in, two-factor, scheduled deletion, a refused code and a rate-limited resend, restoring a
 * stored session, switching tenant, refresh-token reuse and renewal after the server sees a token
 * as expired. Each test builds its own provider with Demo.Over. Some tests share one
 * DemoApiHandler and one MemoryTokenStore between two providers to act as a restart or a second
 * device. HeldRefresh sits in front of the server and pauses one refresh request, so a test can
 * start a new sign-in while an old renewal is still on the wire.
 */
using System.Net;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>Sign-in and session jobs of the client against the demo server.</summary>
public class DemoSignInTests
{
    [Fact]
    public async Task Signs_in_with_the_email_code_and_lists_the_inbox()
    {
        using var sp = Demo.Over(new DemoApiHandler(TimeProvider.System));
        var session = sp.GetRequiredService<AuthSession>();

        Assert.Equal("BelvoLor Demo", (await session.GetPublicConfigAsync()).PlatformName);
        Assert.True((await session.CheckLoginAsync("agent@demo.example")).HasPassword);
        // An email code must be requested before SignInWithEmailCodeAsync can accept it.
        await session.StartEmailLoginAsync("agent@demo.example", "de");
        var signedIn = Assert.IsType<LoginResult.SignedIn>(await session.SignInWithEmailCodeAsync("agent@demo.example", "123456"));
        var inbox = await sp.GetRequiredService<BelvoLorApi>().GetConversationsAsync();

        // The inbox total of 9 is checked through BelvoLorApi, which shows that the signed-in
        // session's token is used by the API client from the same container.
        Assert.Equal(("Julia Berger", DemoData.TenantMuster, 9), (signedIn.User.DisplayName, session.Claims?.TenantId, inbox.Total));
    }

    [Fact]
    public async Task Two_factor_deletion_and_unknown_addresses_take_their_own_paths()
    {
        using var sp = Demo.Over(new DemoApiHandler(TimeProvider.System));
        var session = sp.GetRequiredService<AuthSession>();

        // A correct password for this account yields TwoFactorRequired with a pending token
        // instead of a session.
        var pending = Assert.IsType<LoginResult.TwoFactorRequired>(
            await session.SignInWithPasswordAsync("2fa@demo.example", "demo1234", "tests"));
        // A wrong second-factor code throws, and the same pending token still succeeds on the next
        // line, so a failed attempt does not use the token up.
        await Assert.ThrowsAsync<ApiException>(() => session.CompleteTwoFactorAsync(pending.PendingToken, "000000", "tests", false));
        Assert.IsType<LoginResult.SignedIn>(await session.CompleteTwoFactorAsync(pending.PendingToken, "123456", "tests", false));
        await session.StartEmailLoginAsync("loeschung@demo.example", "de");
        // An account marked for deletion signs in as DeletionScheduled, and the next assertion
        // needs its deletion date to lie in the future.
        var deletion = Assert.IsType<LoginResult.DeletionScheduled>(
            await session.SignInWithEmailCodeAsync("loeschung@demo.example", "123456"));

        Assert.True(deletion.ScheduledDeleteAt > DateTimeOffset.UtcNow);
        // An unknown address comes back with Exists false rather than as an exception.
        Assert.False((await session.CheckLoginAsync("niemand@demo.example")).Exists);
    }

    [Fact]
    public async Task A_wrong_code_is_refused_and_a_quick_resend_must_wait()
    {
        using var sp = Demo.Over(new DemoApiHandler(TimeProvider.System));
        var session = sp.GetRequiredService<AuthSession>();

        await session.StartEmailLoginAsync("agent@demo.example", "de");
        // The wrong code is refused with 401 and AuthFailed. Asking again straight away is refused
        // with 429 and a RetryAfter of between 1 and 30 seconds.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => session.SignInWithEmailCodeAsync("agent@demo.example", "654321"));
        var resend = await Assert.ThrowsAsync<ApiException>(() => session.StartEmailLoginAsync("agent@demo.example", "de"));

        Assert.Equal((HttpStatusCode.Unauthorized, ApiErrorCodes.AuthFailed), (wrong.StatusCode, wrong.Code));
        Assert.Equal(HttpStatusCode.TooManyRequests, resend.StatusCode);
        Assert.InRange(resend.RetryAfter!.Value.TotalSeconds, 1, 30);
    }

    [Fact]
    public async Task A_stored_session_is_restored_and_switches_tenant()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var store = new MemoryTokenStore();
        // The first provider signs in and leaves its refresh token in the shared store. Disposing
        // it leaves both the store and the server state in place for the restart below.
        using (var first = Demo.Over(server, store))
        {
            await first.SignInAsync();
        }

        // Gate starts as null, so every request passes through until the test arms it.
        var front = new HeldRefresh { InnerHandler = server };
        using var sp = Demo.Over(server, store, front: front);
        var session = sp.GetRequiredService<AuthSession>();
        Assert.True(await session.TryRestoreAsync());
        Assert.True(await session.SwitchTenantAsync(DemoData.TenantBeispiel));
        var inbox = await sp.GetRequiredService<BelvoLorApi>().GetConversationsAsync();

        // After the switch the inbox shows only the second tenant's single conversation.
        Assert.Equal("c0a80001-0000-4000-8000-000000000006", Assert.Single(inbox.Items).Id);

        // A renewal still on the network when the agent signs in again belongs to the old session:
        // the new session's token does not wait for it, and its end does not sign the new one out.
        var gate = front.Gate = new TaskCompletionSource();
        // This renewal is deliberately not awaited yet, because it stops inside HeldRefresh.
        var superseded = session.RenewAfterUnauthorizedAsync(null);
        // Waiting on Reached makes sure the old refresh is on the network before the new sign-in
        // starts.
        await front.Reached.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await sp.SignInAsync();
        // The new session's token must arrive within five seconds while the old refresh is still
        // held.
        await session.GetAccessTokenAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // Releasing the gate lets the old refresh finish. It must fail with
        // SessionExpiredException and leave the new session signed in.
        gate.SetResult();

        await Assert.ThrowsAsync<SessionExpiredException>(() => superseded);
        Assert.Equal(SessionState.SignedIn, session.State);
    }

    [Fact]
    public async Task A_refresh_token_used_twice_ends_the_session_as_revoked()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var store = new MemoryTokenStore();
        using var sp = Demo.Over(server, store);
        await sp.SignInAsync();
        var session = sp.GetRequiredService<AuthSession>();
        SignOutReason? reason = null;
        session.SignedOut += (_, e) => reason = e.Reason;

        // A second holder of the same refresh token rotates it first.
        var copy = new MemoryTokenStore();
        // A second store gets the same refresh token. Restoring from it rotates the token at the
        // server, so the first session's next renewal reuses a token that has already been spent.
        copy.SaveRefreshToken(store.Token!);
        using (var other = Demo.Over(server, copy))
        {
            Assert.True(await other.GetRequiredService<AuthSession>().TryRestoreAsync());
        }

        await Assert.ThrowsAsync<SessionExpiredException>(() => session.RenewAfterUnauthorizedAsync(null));
        // The reuse must end the session with SignOutReason.SessionRevoked, as seen through the
        // SignedOut event.
        Assert.Equal(SignOutReason.SessionRevoked, reason);
    }

    [Fact]
    public async Task A_token_the_server_finds_expired_is_renewed_once_and_the_call_goes_through()
    {
        var serverClock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var store = new MemoryTokenStore();
        // The server runs on a fake clock and the client on the system clock. After the 20-minute
        // jump the client still holds the token, but the server finds it expired.
        using var sp = Demo.Over(new DemoApiHandler(serverClock), store, TimeProvider.System);
        var api = await sp.SignInAsync();
        var before = store.Token;

        serverClock.Advance(TimeSpan.FromMinutes(20));

        // The profile call is refused, the token is renewed once and the call is retried, so it
        // still returns the profile. The stored token changes as a result.
        Assert.Equal("Julia", (await api.GetProfileAsync()).FirstName);
        Assert.NotEqual(before, store.Token);
    }

    [Fact]
    public async Task Profile_tenants_and_availability()
    {
        var api = await Demo.AgentAsync();

        var tenants = await api.GetTenantsAsync();
        await api.SetAvailabilityAsync("busy");

        // Seat types are compared in order, so the tenants list must keep the server's order.
        Assert.Equal(["full", "lite"], tenants.Select(t => t.SeatType));
        Assert.Equal("busy", await api.GetAvailabilityAsync());
        Assert.Equal("agent@demo.example", (await api.GetProfileAsync()).Email);
    }

    /// <summary>Holds the next refresh request until the test opens <see cref="Gate"/>.</summary>
    private sealed class HeldRefresh : DelegatingHandler
    {
        /// <summary>
        /// Test code sets Gate to arm a hold; null lets refreshes through.
        /// </summary>
        public TaskCompletionSource? Gate { get; set; }
        public TaskCompletionSource Reached { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only requests whose path ends in auth/refresh are held; every other request goes
            // straight to the server.
            if (request.RequestUri!.AbsolutePath.EndsWith("auth/refresh") && Gate is { } gate)
            {
                // Gate is cleared before waiting, so exactly one refresh is held and later
                // refreshes pass.
                Gate = null;
                Reached.TrySetResult();
                // The request stays here until the test completes the gate, then goes on to the
                // server unchanged.
                await gate.Task;
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
