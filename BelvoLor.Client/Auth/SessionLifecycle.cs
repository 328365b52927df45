namespace BelvoLor.Client.Auth;

/// <summary>
/// Durable session state. Live access tokens are never persisted.
/// </summary>
public enum SessionState
{
    /// <summary>
    /// No refresh grant is available to this client.
    /// </summary>
    SignedOut,

    /// <summary>
    /// The client may recover a live access token without showing login.
    /// </summary>
    SignedIn
}

/// <summary>
/// Reason a session entered signed-out state.
/// </summary>
public enum SignOutReason
{
    /// <summary>
    /// The user explicitly requested an end to the session.
    /// </summary>
    UserRequested,

    /// <summary>
    /// The refresh session expired; the user must authenticate again.
    /// </summary>
    SessionExpired,

    /// <summary>
    /// The refresh grant was revoked or rejected by the server.
    /// </summary>
    SessionRevoked
}

/// <summary>
/// Recoverable conditions around a retained session.
/// </summary>
public enum SessionWarning
{
    /// <summary>
    /// The session is live in memory, but its refresh token could not be stored.
    /// </summary>
    TokenNotPersisted,

    /// <summary>
    /// The saved preferred tenant is no longer available.
    /// </summary>
    PreferredTenantUnavailable
}
