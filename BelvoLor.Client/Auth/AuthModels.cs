namespace BelvoLor.Client.Auth;

/// <summary>
/// 로그인 성공 시 사용자가 소속된 테넌트 요약.
/// </summary>
public sealed record LoginTenant(string Id, string Role);

/// <summary>
/// 로그인 시도의 결과.
/// </summary>
public abstract record LoginResult
{
    /// <summary>
    /// Private so only the nested records can derive, making these three outcomes the complete set
    /// a caller must handle.
    /// </summary>
    private LoginResult()
    {
    }

    /// <summary>로그인 완료 — 테넌트가 결정되었다.</summary>
    public sealed record SignedIn(UserInfo User, LoginTenant Tenant) : LoginResult;

    /// <summary>2FA 코드 입력 필요.</summary>
    public sealed record TwoFactorRequired(string PendingToken) : LoginResult
    {
        /// <summary>
        /// Replaces the record's generated text, which would list every property, so the pending
        /// token never appears in the text form.
        /// </summary>
        public override string ToString() => "TwoFactorRequired";
    }

    /// <summary>탈퇴 보류 중인 계정 — 이 결정 없이는 서버가 로그인을 거절한다.</summary>
    public sealed record DeletionScheduled(string Email, DateTimeOffset? ScheduledDeleteAt) : LoginResult;
}

/// <summary>
/// 인증 API 계약 DTO.
/// 서버 계약이 바뀌면 이 타입만 수정하면 된다.
/// </summary>
internal sealed record LoginResponse(
    TokenPair Tokens,
    UserInfo User,
    LoginTenant Tenant,
    [property: System.Text.Json.Serialization.JsonPropertyName("requires_2fa")] bool RequiresTwoFactor,
    string? PendingToken,
    bool RequiresDeleteDecision,
    DateTimeOffset? ScheduledDeleteAt,
    string? Email);

internal sealed record RefreshResponse(TokenPair Tokens);

/// <summary>
/// Membership stays raw JSON and may be null.
/// </summary>
internal sealed record TenantSwitchResponse(
    System.Text.Json.JsonElement? Membership,
    TokenPair Tokens);

internal sealed record LoginCheckRequest(string Email);
