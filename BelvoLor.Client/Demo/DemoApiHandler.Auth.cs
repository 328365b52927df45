/*
 * Implements the demo server's sign-in, token and tenant routes over in-memory dictionaries that
 * belong to one handler instance. A login by e-mail code or by password passes through
 * CompleteLogin, which issues a pending second-factor token, reports a scheduled deletion, or
 * signs in through SignedIn and Tokens. Tokens pairs an HMAC-signed access token with a random
 * refresh token recorded in _refreshTokens. Refresh consumes that entry and remembers it in
 * _rotatedRefreshTokens, so a second use is reported as a revoked session. Authenticate validates
 * the bearer token and sets the call's Account and Membership for the other routes to read.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Anmeldung, Token und Mandanten des Demo-Servers.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>The one code the demo accepts for both the e-mail login and the second factor.</summary>
    private const string DemoCode = "123456";
    /// <summary>
    /// The only password PasswordLogin accepts, and only for accounts flagged as having one.
    /// </summary>
    private const string DemoPassword = "demo1234";
    /// <summary>
    /// Access token lifetime in seconds, 15 minutes: it is written into the exp claim and reported
    /// to the client as expires_in.
    /// </summary>
    private const int AccessTokenSeconds = 900;
    /// <summary>
    /// How long after EmailStart the code stays valid in EmailVerify; it is also reported as
    /// expires_in, 600 seconds.
    /// </summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The minimum gap between two EmailStart calls for the same normalized address; a sooner call
    /// gets 429 with a retry delay.
    /// </summary>
    private static readonly TimeSpan CodeResendDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long a pending_token from CompleteLogin can be redeemed in TwoFactorVerify.
    /// </summary>
    private static readonly TimeSpan PendingTwoFactorLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Signs the access tokens; a new server instance refuses the tokens of an old one.</summary>
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The time a code was last sent, keyed by the trimmed lowercase address; a successful verify
    /// removes the entry, so one send allows one login.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _codesSent = [];
    /// <summary>
    /// Pending second-factor sign-ins keyed by their random token, holding the user and the expiry;
    /// TwoFactorVerify removes an entry only on success.
    /// </summary>
    private readonly Dictionary<string, (string UserId, DateTimeOffset ExpiresAt)> _pendingTwoFactor = [];
    /// <summary>
    /// Live refresh tokens with the user and tenant they renew; Tokens adds one for each pair it
    /// issues, and Refresh removes it.
    /// </summary>
    private readonly Dictionary<string, (string UserId, string TenantId)> _refreshTokens = [];
    /// <summary>
    /// Refresh tokens already spent; when Refresh meets one of these again, it reports a revoked
    /// session.
    /// </summary>
    private readonly HashSet<string> _rotatedRefreshTokens = [];
    /// <summary>
    /// The presence each user chose, by user id; a user with no entry reads as online.
    /// </summary>
    private readonly Dictionary<string, string> _availability = [];

    /// <summary>
    /// A fixed answer: every sign-in option besides e-mail and password is switched off, and so is
    /// registration.
    /// </summary>
    private static JsonObject PublicConfig() => new()
    {
        ["google_enabled"] = false,
        ["dratanor_enabled"] = false,
        ["registration_enabled"] = false,
        ["platform_name"] = "BelvoLor Demo",
    };

    /// <summary>
    /// Tells whether an address has an account and whether that account has a password; an unknown
    /// address reports false for both.
    /// </summary>
    private JsonObject LoginCheck(Call c) => Account(c.Required("email")) is { } account
        ? new JsonObject { ["exists"] = true, ["has_password"] = account.HasPassword }
        : new JsonObject { ["exists"] = false, ["has_password"] = false };

    /// <summary>
    /// Sends a code, as far as the demo sends anything: the address may ask again after the
    /// resend delay. Unknown addresses get the same answer, so the route confirms no account.
    /// </summary>
    private JsonObject EmailStart(Call c)
    {
        // Trimming and lowercasing let every spelling of one address share a single rate-limit and
        // code entry.
        var email = c.Required("email").Trim().ToLowerInvariant();
        if (_codesSent.TryGetValue(email, out var sentAt) && Now - sentAt < CodeResendDelay)
        {
            // The remaining wait is rounded up to whole seconds: a code sent 12.3 s ago leaves
            // 17.7 s, reported as 18 s.
            var wait = TimeSpan.FromSeconds(Math.Ceiling((CodeResendDelay - (Now - sentAt)).TotalSeconds));
            throw new DemoError(HttpStatusCode.TooManyRequests, "ERR_RATE_LIMITED",
                "A code was sent a moment ago.", retryAfter: wait);
        }

        // Recorded for any address, known or not, so the response does not depend on an account
        // existing; this timestamp starts both the resend delay and the code's lifetime.
        _codesSent[email] = Now;
        return new JsonObject { ["status"] = "sent", ["expires_in"] = (int)CodeLifetime.TotalSeconds };
    }

    /// <summary>The code is good once, within its lifetime, for an address that asked for one.</summary>
    private JsonObject EmailVerify(Call c)
    {
        var email = c.Required("email").Trim().ToLowerInvariant();
        // Every failure gives the same error: unknown account, no code requested, a code older
        // than CodeLifetime, or a wrong code.
        if (Account(email) is not { } account || !_codesSent.TryGetValue(email, out var sentAt)
            || Now - sentAt > CodeLifetime || c.Text("code") != DemoCode)
        {
            throw AuthFailed("The code is wrong or has expired.");
        }

        // Dropping the entry makes the code single-use; another login needs a new EmailStart
        // first.
        _codesSent.Remove(email);
        return CompleteLogin(account);
    }

    /// <summary>
    /// An account without a password fails exactly like a wrong password.
    /// </summary>
    private JsonObject PasswordLogin(Call c) =>
        Account(c.Required("email")) is { HasPassword: true } account && c.Text("password") == DemoPassword
            ? CompleteLogin(account)
            : throw AuthFailed("E-mail address or password is wrong.");

    private JsonObject TwoFactorVerify(Call c)
    {
        // An unknown, already used or expired token gives the expired-sign-in error.
        if (!_pendingTwoFactor.TryGetValue(c.Required("pending_token"), out var pending) || pending.ExpiresAt < Now)
        {
            throw AuthFailed("The sign-in has expired; start again.");
        }

        // A wrong code throws before the entry is removed, so the same pending token can be
        // retried until it expires.
        if (c.Text("code") != DemoCode)
        {
            throw AuthFailed("The code is wrong.");
        }

        _pendingTwoFactor.Remove(c.Required("pending_token"));
        return SignedIn(_accounts.First(a => a.Id == pending.UserId));
    }

    /// <summary>A password or code that checked out: the second factor or the deletion notice may still stand between.</summary>
    private JsonObject CompleteLogin(DemoAccount account)
    {
        // With two-factor on, no tokens are issued yet: the client gets a random 24-byte base64url
        // token to present with the code in TwoFactorVerify.
        if (account.TwoFactorEnabled)
        {
            var pending = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
            _pendingTwoFactor[pending] = (account.Id, Now + PendingTwoFactorLifetime);
            return new JsonObject { ["requires_2fa"] = true, ["pending_token"] = pending };
        }

        // An account due for deletion gets no tokens either, only its address and the scheduled
        // time, so the client can ask the user to decide.
        return account.DeletionScheduled
            ? new JsonObject
            {
                ["requires_delete_decision"] = true,
                ["email"] = account.Email,
                ["scheduled_delete_at"] = _deletionScheduledAt,
            }
            : SignedIn(account);
    }

    /// <summary>The session lands in the account's first tenant.</summary>
    private JsonObject SignedIn(DemoAccount account)
    {
        // Every account needs at least one membership, and the first one sets the tenant the
        // tokens are issued for.
        var membership = account.Memberships[0];
        return new JsonObject
        {
            ["tokens"] = Tokens(account.Id, membership.TenantId),
            ["user"] = UserJson(account),
            ["tenant"] = new JsonObject { ["id"] = membership.TenantId, ["role"] = membership.Role },
        };
    }

    /// <summary>
    /// Rotates the refresh token: the presented one stops working. Presenting it again means two
    /// holders share it, and the session is reported revoked.
    /// </summary>
    private JsonObject Refresh(Call c)
    {
        var token = c.Required("refresh_token");
        // Checked before the live table, so a spent token is reported as a revocation rather than
        // as unknown.
        if (_rotatedRefreshTokens.Contains(token))
        {
            throw Refused(HttpStatusCode.Unauthorized, "ERR_AUTH_SESSION_REVOKED", "The session was revoked.");
        }

        // Remove both checks and consumes the token in one step, so each refresh token yields
        // exactly one new pair.
        if (!_refreshTokens.Remove(token, out var owner))
        {
            throw AuthFailed("Unknown refresh token.");
        }

        _rotatedRefreshTokens.Add(token);
        // The new pair keeps the tenant of the old token, so a tenant switch survives renewal.
        return new JsonObject { ["tokens"] = Tokens(owner.UserId, owner.TenantId) };
    }

    private JsonObject SwitchTenant(Call c)
    {
        // Only a tenant the caller belongs to is accepted; the returned tokens are issued for that
        // tenant.
        var membership = Membership(c.UserId, c.Required("tenant_id"))
            ?? throw Refused(HttpStatusCode.Forbidden, "ERR_NO_MEMBERSHIP", "No membership in this tenant.");
        return new JsonObject
        {
            ["membership"] = MembershipJson(membership),
            ["tokens"] = Tokens(c.UserId, membership.TenantId),
        };
    }

    private JsonObject Tenants(Call c) =>
        new() { ["tenants"] = new JsonArray([.. c.Account.Memberships.Select(MembershipJson)]) };

    private string Availability(string userId) => _availability.GetValueOrDefault(userId, "online");

    private JsonObject? SetAvailability(Call c)
    {
        var status = c.Required("status");
        // Only the three known states are stored; anything else is rejected through Invalid,
        // naming the status field.
        _availability[c.UserId] = status is "online" or "busy" or "offline"
            ? status
            : throw Invalid("status is online, busy or offline.", "status");
        return null;
    }

    /// <summary>Checks the bearer token and names the caller, or answers 401.</summary>
    private void Authenticate(Call c, AuthenticationHeaderValue? authorization)
    {
        // The property pattern compares the scheme exactly, so only "Bearer" with that
        // capitalization is accepted.
        if (authorization is not { Scheme: "Bearer", Parameter: { } token } || ValidateAccessToken(token) is not { } identity)
        {
            throw AuthFailed("Missing or invalid access token.");
        }

        // The token names the tenant, and a caller without a membership there gets 403 rather than
        // 401.
        c.Account = _accounts.First(a => a.Id == identity.UserId);
        c.Membership = Membership(identity.UserId, identity.TenantId)
            ?? throw Refused(HttpStatusCode.Forbidden, "ERR_NO_MEMBERSHIP", "No membership in this tenant.");
    }

    private JsonObject Tokens(string userId, string tenantId)
    {
        // The refresh token is opaque: 32 random bytes, base64url-encoded to 43 characters, and
        // tied to a user and tenant only through _refreshTokens.
        var refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _refreshTokens[refresh] = (userId, tenantId);
        return new JsonObject
        {
            ["access_token"] = AccessToken(userId, tenantId),
            ["refresh_token"] = refresh,
            ["expires_in"] = AccessTokenSeconds,
        };
    }

    /// <summary>A JWT signed with HS256 that names the user and the tenant it was issued for.</summary>
    private string AccessToken(string userId, string tenantId)
    {
        // iat and exp are Unix seconds, with exp set AccessTokenSeconds after issue.
        var issued = Now.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["user_id"] = userId,
            ["tenant_id"] = tenantId,
            ["iat"] = issued,
            ["exp"] = issued + AccessTokenSeconds,
        };
        // Header and payload are base64url without padding, joined by a dot; the signature covers
        // exactly this ASCII text, which ValidateAccessToken recomputes.
        var unsigned = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8) + "." +
                       Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return unsigned + "." + Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(unsigned)));
    }

    /// <summary>The user and tenant of a token with a good signature that has not expired, else null.</summary>
    private (string UserId, string TenantId)? ValidateAccessToken(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            // The signature over the first two parts is recomputed and compared in constant time
            // before the payload is read, so a token signed by another instance never reaches the
            // JSON parser.
            var signature = HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(signature, Base64Url.DecodeFromChars(parts[2])))
            {
                return null;
            }

            // A missing exp or one that is not in the future makes the lifted comparison false,
            // and so does a missing user_id or tenant_id.
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
            return payload?["exp"]?.GetValue<long>() > Now.ToUnixTimeSeconds()
                   && Text(payload, "user_id") is { } user && Text(payload, "tenant_id") is { } tenant
                ? (user, tenant)
                : null;
        }
        catch (FormatException)
        {
            // Malformed base64url in the signature or the payload reads as an invalid token.
            return null;
        }
    }

    /// <summary>
    /// Every authentication failure shares 401 and ERR_AUTH_FAILED; only the message differs.
    /// </summary>
    private static DemoError AuthFailed(string message) => Refused(HttpStatusCode.Unauthorized, "ERR_AUTH_FAILED", message);

    /// <summary>
    /// The comparison trims and ignores case, so callers may pass the address as typed.
    /// </summary>
    private DemoAccount? Account(string email) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when the user is unknown or has no seat in that tenant.
    /// </summary>
    private DemoMembership? Membership(string userId, string tenantId) =>
        _accounts.FirstOrDefault(a => a.Id == userId)?.Memberships.FirstOrDefault(m => m.TenantId == tenantId);

    /// <summary>The accounts with a seat in the tenant, with that seat.</summary>
    private IEnumerable<(DemoAccount Account, DemoMembership Membership)> Members(string tenantId) =>
        _accounts.SelectMany(a => a.Memberships.Where(m => m.TenantId == tenantId).Select(m => (a, m)));

    /// <summary>
    /// Language and the admin flag are the same fixed values for every demo account.
    /// </summary>
    private static JsonObject UserJson(DemoAccount account) => new()
    {
        ["id"] = account.Id,
        ["uuid"] = account.Uuid,
        ["email"] = account.Email,
        ["first_name"] = account.FirstName,
        ["last_name"] = account.LastName,
        ["language"] = "de",
        ["is_super_admin"] = false,
        ["has_password"] = account.HasPassword,
    };

    private static JsonObject MembershipJson(DemoMembership membership) => new()
    {
        ["id"] = membership.Id,
        ["tenant_id"] = membership.TenantId,
        ["tenant_name"] = membership.TenantName,
        ["role"] = membership.Role,
        ["seat_type"] = membership.SeatType,
    };

    /// <summary>The short person object conversations and comments carry.</summary>
    private JsonObject PersonJson(string userId)
    {
        // First throws when no account has the id; callers pass ids taken from the demo's own
        // conversations and accounts.
        var account = _accounts.First(a => a.Id == userId);
        return new JsonObject
        {
            ["id"] = account.Id,
            ["first_name"] = account.FirstName,
            ["last_name"] = account.LastName,
            ["email"] = account.Email,
            ["display_name"] = account.DisplayName,
        };
    }

    /// <summary>
    /// open_conversations counts this tenant's conversations assigned to the member that are not
    /// closed.
    /// </summary>
    private JsonObject MemberJson((DemoAccount Account, DemoMembership Membership) member) => new()
    {
        ["user_id"] = member.Account.Id,
        ["email"] = member.Account.Email,
        ["first_name"] = member.Account.FirstName,
        ["last_name"] = member.Account.LastName,
        ["status"] = "active",
        ["seat_type"] = member.Membership.SeatType,
        ["presence"] = Availability(member.Account.Id),
        ["open_conversations"] = _conversations.Count(c =>
            c.TenantId == member.Membership.TenantId && c.AssignedUserId == member.Account.Id && c.Status != "closed"),
    };
}
