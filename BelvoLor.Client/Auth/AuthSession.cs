using BelvoLor.Client.Http;

namespace BelvoLor.Client.Auth;

/// <summary>Raised when the client session has ended.</summary>
public sealed class SignedOutEventArgs : EventArgs
{
    public SignedOutEventArgs(SignOutReason reason)
    {
        Reason = reason;
    }

    public SignOutReason Reason { get; }
}

/// <summary>
/// Thrown when a token-store operation fails.
/// </summary>
public sealed class TokenStoreException : Exception
{
    public TokenStoreException(string message) : base(message)
    {
    }
}

/// <summary>
/// Owns the client session: the access token, the refresh token family, and renewal.
///
/// Renewal is single-flight — however many callers need a fresh token at once, the server sees one
/// refresh request — and rotation is honored: every response replaces the single retained refresh
/// token, and the superseded one is discarded. Because rotation revokes a token the moment it is
/// presented once more, two concurrent renewals taken at face value would log the client out.
///
/// Resolving authentication state is the one moment a client may present a stored refresh token
/// cold, with no access token in hand.
/// </summary>
public sealed class AuthSession
{
    // Refresh a little early rather than racing the server's own expiry check.
    private static readonly TimeSpan ExpiryBuffer = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan DefaultAccessTokenLifetime = TimeSpan.FromMinutes(15);

    private readonly AuthApi _authApi;
    private readonly ITokenStore _tokenStore;
    private readonly TimeProvider _time;
    private readonly BelvoLorClientOptions _options;
    private readonly Lock _gate = new();

    private TokenPair? _tokens;
    private long _tokensIssuedAt;
    private JwtClaims? _claims;
    private string? _preferredTenantId;
    private int _generation;
    private Task<string>? _renewal;
    private int _renewalGeneration;

    internal AuthSession(
        AuthApi authApi, ITokenStore tokenStore, TimeProvider time, BelvoLorClientOptions options)
    {
        _authApi = authApi;
        _tokenStore = tokenStore;
        _time = time;
        _options = options;
    }

    /// <summary>The session ended.</summary>
    public event EventHandler<SignedOutEventArgs>? SignedOut;

    /// <summary>Raised after new tokens are applied.</summary>
    public event EventHandler? TokensChanged;

    public event EventHandler<SessionWarning>? Warning;

    public SessionState State
    {
        get { lock (_gate) { return _tokens is { AccessToken.Length: > 0 } ? SessionState.SignedIn : SessionState.SignedOut; } }
    }

    /// <summary>
    /// Reads from the JWT. Useful before a request, never for authorization — the server decides.
    /// </summary>
    public JwtClaims? Claims { get { lock (_gate) { return _claims; } } }

    /// <summary>The tenant to land in on the next login or refresh.</summary>
    public string? PreferredTenantId
    {
        get { lock (_gate) { return _preferredTenantId; } }
        set { lock (_gate) { _preferredTenantId = value; } }
    }

    // ------------------------------------------------------------------
    // Authentication flows (no token needed)

    public Task<PublicConfig> GetPublicConfigAsync(CancellationToken cancellationToken = default) =>
        _authApi.GetPublicConfigAsync(cancellationToken);

    /// <summary>Asks how to sign in, without confirming any account exists.</summary>
    public Task<LoginCheckResult> CheckLoginAsync(string email, CancellationToken cancellationToken = default) =>
        _authApi.LoginCheckAsync(email, cancellationToken);

    /// <summary>Sends a one-time sign-in code.</summary>
    public Task<EmailStartResult> StartEmailLoginAsync(
        string email, string? language, CancellationToken cancellationToken = default) =>
        _authApi.EmailStartAsync(email, language, cancellationToken);

    public async Task<LoginResult> SignInWithEmailCodeAsync(
        string email, string code, CancellationToken cancellationToken = default)
    {
        var response = await _authApi.EmailVerifyAsync(email, code, cancellationToken).ConfigureAwait(false);
        return CompleteLogin(response);
    }

    public async Task<LoginResult> SignInWithPasswordAsync(
        string email, string password, string deviceFingerprint, CancellationToken cancellationToken = default)
    {
        var response = await _authApi.LoginAsync(email, password, deviceFingerprint, cancellationToken)
            .ConfigureAwait(false);
        return CompleteLogin(response);
    }

    public async Task<LoginResult> CompleteTwoFactorAsync(
        string pendingToken, string code, string deviceFingerprint, bool trustDevice,
        CancellationToken cancellationToken = default)
    {
        var response = await _authApi.TwoFactorVerifyAsync(
            pendingToken, code, deviceFingerprint, trustDevice, cancellationToken).ConfigureAwait(false);
        return CompleteLogin(response);
    }

    /// <summary>
    /// Resolves the stored session at startup. Returns true when a session is usable afterwards.
    /// This is the one place a refresh token is presented cold.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        string? refreshToken;
        try
        {
            // A store failure counts the same as having no stored session.
            refreshToken = _tokenStore.LoadRefreshToken();
        }
        catch (TokenStoreException)
        {
            return false;
        }

        if (refreshToken is null)
        {
            return false;
        }

        lock (_gate)
        {
            _generation++;
            // An empty access token makes State report SignedOut and forces the renewal below to
            // present the stored refresh token. Bumping the generation discards any renewal
            // already in flight.
            _tokens = new TokenPair(string.Empty, refreshToken, 0);
            _claims = null;
        }

        try
        {
            // This is forced, so the stored refresh token is presented even though no access token
            // exists yet.
            await JoinRenewal(forceRefresh: true).WaitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SessionExpiredException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Tokens

    /// <summary>
    /// Returns an access token that is fresh enough to use, renewing it when it is not. Concurrent
    /// callers share a single renewal.
    /// </summary>
    public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) =>
        JoinRenewal(forceRefresh: false).WaitAsync(cancellationToken);

    /// <summary>
    /// Called after the server rejects a request. Pass the token that was sent: when the stored one
    /// has since changed, that rejection is already stale and the stored token is returned instead.
    /// </summary>
    public Task<string> RenewAfterUnauthorizedAsync(
        string? rejectedAccessToken, CancellationToken cancellationToken = default) =>
        JoinRenewal(forceRefresh: true, rejectedAccessToken).WaitAsync(cancellationToken);

    /// <summary>Switches the active tenant. Returns true once the session's token is issued for it.</summary>
    public async Task<bool> SwitchTenantAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        PreferredTenantId = tenantId;

        // The tenant is embedded at issuance, so a switch takes one refresh to land in the new tenant
        // and a bounded retry — at most once — if a concurrent token landed first.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await JoinRenewal(forceRefresh: false).WaitAsync(cancellationToken).ConfigureAwait(false);
            if (Claims?.TenantId == tenantId)
            {
                return true;
            }

            // The preference was cleared or replaced meanwhile; this switch no longer applies.
            if (PreferredTenantId != tenantId)
            {
                return false;
            }
        }

        // This is reached only after both attempts, so the result reflects whatever token landed
        // last.
        return Claims?.TenantId == tenantId;
    }

    public void SignOut()
    {
        EndSession(SignOutReason.UserRequested);
    }

    /// <summary>Waits for an in-flight renewal, capped at <paramref name="timeout"/>.</summary>
    public async Task WaitForPendingRenewalAsync(TimeSpan timeout)
    {
        Task? pending;
        lock (_gate)
        {
            pending = _renewal;
        }

        // A completed or absent renewal returns at once. A timeout or renewal failure is
        // swallowed.
        if (pending is null || pending.IsCompleted)
        {
            return;
        }

        try
        {
            await pending.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort wait.
        }
    }

    // ------------------------------------------------------------------
    // Internals

    internal void EndSession(SignOutReason reason)
    {
        lock (_gate)
        {
            // A session that has already ended returns early, so repeated calls raise SignedOut
            // once.
            if (_tokens is null)
            {
                return;
            }

            // Invalidate any renewal still in flight: a rotation it finished afterwards must not
            // write back a session the user already left.
            _generation++;
            _tokens = null;
            _claims = null;
            _preferredTenantId = null;
            // The store is cleared while the lock is held, so a concurrent Apply cannot save a
            // token in between.
            TryClearStore();
        }

        // The event is raised outside the lock, so handlers may call back into the session without
        // deadlocking.
        SignedOut?.Invoke(this, new SignedOutEventArgs(reason));
    }

    private LoginResult CompleteLogin(LoginResponse response)
    {
        if (response.RequiresTwoFactor)
        {
            return new LoginResult.TwoFactorRequired(
                response.PendingToken ?? throw new InvalidOperationException("2FA is required but no pending token was returned."));
        }

        if (response.RequiresDeleteDecision)
        {
            return new LoginResult.DeletionScheduled(response.Email, response.ScheduledDeleteAt);
        }

        if (response.Tokens is null || response.User is null)
        {
            throw new InvalidOperationException("The login response contained no tokens.");
        }

        int generation;
        lock (_gate)
        {
            // A login supersedes any renewal in flight: its generation no longer matches, so its
            // tokens are dropped.
            generation = ++_generation;
        }

        Apply(response.Tokens, generation);
        return new LoginResult.SignedIn(response.User, response.Tenant);
    }

    private Task<string> JoinRenewal(bool forceRefresh, string? rejectedAccessToken = null)
    {
        lock (_gate)
        {
            if (_tokens is null)
            {
                return Task.FromException<string>(new SessionExpiredException("Not signed in."));
            }

            // This check runs before the staleness test, so a caller holding a rejected token
            // still joins a renewal that is already running instead of starting a second one. A
            // renewal of an older generation is not joined: a sign-in or restore superseded it.
            if (_renewal is { IsCompleted: false } inFlight && _renewalGeneration == _generation)
            {
                return inFlight;
            }

            // The caller was rejected with a token that has since been replaced: the caller retries
            // with the current one, without spending a network round trip or invalidating it.
            var stale = rejectedAccessToken is not null && _tokens.AccessToken != rejectedAccessToken;
            // A forced renewal still returns the stored token when the caller's rejected token has
            // since been replaced. A non-forced request returns it whenever it is neither near
            // expiry nor issued for a tenant other than the preferred one.
            if (!forceRefresh || stale)
            {
                if (IsUsableLocked())
                {
                    return Task.FromResult(_tokens.AccessToken);
                }
            }

            var generation = _renewalGeneration = _generation;
            // Every caller that arrives while this task is still running gets this same task back,
            // so the server sees one refresh request however many callers are waiting. The
            // generation captured here ties its results to the session that started it.
            _renewal = Task.Run(() => RenewAsync(forceRefresh, generation));
            return _renewal;
        }
    }

    private async Task<string> RenewAsync(bool forceRefresh, int generation)
    {
        // One timeout covers both the refresh call and the tenant switch.
        using var timeout = new CancellationTokenSource(_options.RefreshTimeout);
        string refreshToken;
        bool needsRefresh;
        lock (_gate)
        {
            EnsureCurrentLocked(generation);
            refreshToken = _tokens!.RefreshToken;
            // An empty access token counts as needing a refresh, which happens after a restore or
            // if the server returned none.
            needsRefresh = forceRefresh || _tokens.AccessToken.Length == 0 || IsExpiringLocked();
        }

        if (needsRefresh)
        {
            TokenPair tokens;
            try
            {
                tokens = await _authApi.RefreshAsync(refreshToken, timeout.Token).ConfigureAwait(false);
            }
            catch (ApiException ex) when (EndsSession(ex))
            {
                // The session ends only when this renewal still belongs to the current generation,
                // so an old failure cannot sign out a newer login.
                EndSessionIfCurrent(generation, ex.Code == "ERR_AUTH_SESSION_REVOKED" ? SignOutReason.SessionRevoked : SignOutReason.SessionExpired);
                throw new SessionExpiredException("The session could not be renewed.", ex);
            }

            Apply(tokens, generation);
        }

        // This runs even when no refresh was needed, so a token that is still valid but issued for
        // another tenant gets switched.
        await EnsurePreferredTenantAsync(generation, timeout.Token).ConfigureAwait(false);

        lock (_gate)
        {
            EnsureCurrentLocked(generation);
            return _tokens!.AccessToken;
        }
    }

    private async Task EnsurePreferredTenantAsync(int generation, CancellationToken cancellationToken)
    {
        string? preferredTenantId;
        string accessToken;
        lock (_gate)
        {
            EnsureCurrentLocked(generation);
            if (!IsTenantMismatchLocked())
            {
                return;
            }

            accessToken = _tokens!.AccessToken;
            preferredTenantId = _preferredTenantId;
        }

        TenantSwitchResponse response;
        try
        {
            response = await _authApi.SwitchTenantAsync(accessToken, preferredTenantId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            // The preference is cleared only if nobody replaced it during the call, so a newer
            // choice survives an older failure.
            lock (_gate)
            {
                // This compares against the value that was sent, not the one current at the time
                // of the check.
                if (_preferredTenantId == preferredTenantId)
                {
                    _preferredTenantId = null;
                }
            }

            Warning?.Invoke(this, SessionWarning.PreferredTenantUnavailable);
            return;
        }

        Apply(response.Tokens, generation);
    }

    private void Apply(TokenPair tokens, int generation)
    {
        var persisted = true;
        lock (_gate)
        {
            // Comparing generations under the lock means a renewal that finishes after a sign-out
            // or a new login leaves the store and the in-memory tokens alone.
            if (generation != _generation)
            {
                // A logout or new login won while this refresh was in flight. Do not write stale
                // tokens back over a session the user already left.
                return;
            }

            try
            {
                _tokenStore.SaveRefreshToken(tokens.RefreshToken);
            }
            catch (Exception)
            {
                // Best-effort storage: never echo the token and do not fail the live operation.
                persisted = false;
                // Clearing after a failed save keeps a superseded refresh token from surviving in
                // the store, where rotation would already have revoked it.
                TryClearStore();
            }

            // The old pair is replaced wholesale, so only the refresh token from the latest
            // response is ever kept.
            _tokens = tokens;
            _tokensIssuedAt = _time.GetTimestamp();
            _claims = JwtClaims.TryParse(tokens.AccessToken);
        }

        TokensChanged?.Invoke(this, EventArgs.Empty);
        if (!persisted)
        {
            Warning?.Invoke(this, SessionWarning.TokenNotPersisted);
        }
    }

    private void EndSessionIfCurrent(int generation, SignOutReason reason)
    {
        lock (_gate)
        {
            if (generation != _generation)
            {
                // Superseded by a fresh login — this failure is about an old session.
                return;
            }
        }

        EndSession(reason);
    }

    /// <summary>
    /// A 403 caused by ERR_NO_MEMBERSHIP keeps the session, because it concerns the tenant rather
    /// than the credentials.
    /// </summary>
    private static bool EndsSession(ApiException ex) =>
        // Revocation wins even when the status is 403. A 401 already had its one refresh attempt:
        // if that attempt still fails outright, retrying or asking again cannot help.
        ex.Code == "ERR_AUTH_SESSION_REVOKED"
        || ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
        || (ex.StatusCode == System.Net.HttpStatusCode.Forbidden && ex.Code != "ERR_NO_MEMBERSHIP");

    private void EnsureCurrentLocked(int generation)
    {
        if (generation != _generation || _tokens is null)
        {
            throw new SessionExpiredException("The session ended while its tokens were being renewed.");
        }
    }

    private bool IsUsableLocked()
    {
        return _tokens is { AccessToken.Length: > 0 } && !IsExpiringLocked() && !IsTenantMismatchLocked();
    }

    private bool IsExpiringLocked()
    {
        var lifetime = _tokens!.ExpiresIn > 0
            ? TimeSpan.FromSeconds(_tokens.ExpiresIn)
            : DefaultAccessTokenLifetime;
        // For example, with ExpiresIn 900 the token counts as expiring 840 seconds after issue.
        // With ExpiresIn 0 or less, the 15-minute default applies.
        return _time.GetElapsedTime(_tokensIssuedAt) >= lifetime - ExpiryBuffer;
    }

    /// <summary>
    /// When the claims are null or carry no tenant, this never reports a mismatch.
    /// </summary>
    private bool IsTenantMismatchLocked() => _preferredTenantId is not null
                                              && _claims?.TenantId is { } tenant
                                              && tenant != _preferredTenantId;

    private void TryClearStore()
    {
        try
        {
            _tokenStore.Clear();
        }
        catch (TokenStoreException)
        {
            // Clearing is already best-effort.
        }
    }
}
