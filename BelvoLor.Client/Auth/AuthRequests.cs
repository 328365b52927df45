/*
 * Request records for the email, password, two-factor, refresh and tenant-switch auth calls, plus
 * an exception signalling an expired session.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BelvoLor.Client.Auth;

internal sealed record EmailStartRequest(string Email, string Language);

internal sealed record EmailVerifyRequest(string Email, string Code)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so the
    /// verification code stays out of string output.
    /// </summary>
    public override string ToString() => $"EmailVerifyRequest {{ Email = {Email} }}";
}

internal sealed record PasswordLoginRequest(string Email, string Password, string DeviceFingerprint)
{
    /// <summary>
    /// Only the email is printed; the password and device fingerprint are left out.
    /// </summary>
    public override string ToString() => $"PasswordLoginRequest {{ Email = {Email} }}";
}

internal sealed record TwoFactorVerifyRequest(string PendingToken, string Code, string DeviceFingerprint, bool? TrustDevice)
{
    /// <summary>
    /// Prints just the type name, hiding the pending token, code and fingerprint.
    /// </summary>
    public override string ToString() => "TwoFactorVerifyRequest";
}

internal sealed record RefreshRequest(string RefreshToken)
{
    public override string ToString() => "RefreshRequest";
}

internal sealed record TenantSwitchRequest(string TenantId);

public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException(string message, Exception? innerException = null) : base(message, innerException) { }
}
