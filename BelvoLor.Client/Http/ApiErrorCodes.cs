using System;

namespace BelvoLor.Client.Http;

/// <summary>
/// The widget-relevant BelvoLor <c>ERR_*</c> codes. A <see cref="string"/> (not an enum) is deliberate: the
/// server routinely ships codes this SDK pre-dates, and those stay as the raw value rather than collapsing into a
/// sentinel. Intent-grouped predicates let callers branch on a concern instead of listing raw values.
/// </summary>
public static class ApiErrorCodes
{
    /// <summary>The access token is missing, expired or invalid — re-authenticate.</summary>
    public const string AuthFailed = "ERR_AUTH_FAILED";

    /// <summary>The session backing the token was revoked (e.g. by a forced logout) without the token itself
    /// expiring.</summary>
    public const string AuthSessionRevoked = "ERR_AUTH_SESSION_REVOKED";

    /// <summary>The acting user lacks the permission the operation needs in the tenant.</summary>
    public const string PermissionDenied = "ERR_RBAC_PERMISSION_DENIED";

    /// <summary>The acting user holds no role in the tenant at all.</summary>
    public const string RbacNoRole = "ERR_RBAC_NO_ROLE";

    /// <summary>The tenant's current plan does not include the feature the operation needs.</summary>
    public const string FeatureNotAvailable = "ERR_FEATURE_NOT_AVAILABLE";

    /// <summary>The tenant has hit a plan seat/quota limit.</summary>
    public const string PlanLimitReached = "ERR_PLAN_LIMIT_REACHED";

    /// <summary>A Lite seat cannot perform the operation.</summary>
    public const string LiteSeatRestricted = "ERR_LITE_SEAT_RESTRICTED";

    /// <summary>The tenant is in a read-only state.</summary>
    public const string TenantReadOnly = "ERR_TENANT_READONLY";

    /// <summary>The tenant is suspended.</summary>
    public const string TenantSuspended = "ERR_TENANT_SUSPENDED";

    /// <summary>Maintenance mode is on — writes are rejected server-side.</summary>
    public const string MaintenanceMode = "ERR_MAINTENANCE_MODE";

    /// <summary>The user has no membership in the tenant at all (distinct from a held-but-wrong role).</summary>
    public const string NoMembership = "ERR_NO_MEMBERSHIP";

    /// <summary>File uploads are disabled for the tenant.</summary>
    public const string FileUploadsDisabled = "ERR_FILE_UPLOADS_DISABLED";

    /// <summary>An uploaded file's declared content type does not match its detected bytes.</summary>
    public const string FileMimeMismatch = "ERR_FILE_MIME_MISMATCH";

    /// <summary>The operation conflicts with existing state.</summary>
    public const string Conflict = "ERR_CONFLICT";

    /// <summary>A conversation transfer's target is invalid.</summary>
    public const string TransferTarget = "ERR_TRANSFER_TARGET";

    /// <summary>A conversation note exceeds the maximum length.</summary>
    public const string NoteTooLong = "ERR_NOTE_TOO_LONG";

    /// <summary>A transfer target user does not belong to the tenant.</summary>
    public const string UserNotInTenant = "ERR_USER_NOT_IN_TENANT";

    /// <summary>A department assignment names a department that does not exist.</summary>
    public const string InvalidDepartment = "ERR_INVALID_DEPARTMENT";

    /// <summary>A department has no eligible agents to take the work.</summary>
    public const string DepartmentNoAgents = "ERR_DEPARTMENT_NO_AGENTS";

    /// <summary>The conversation is closed, so the requested write is rejected.</summary>
    public const string ConversationClosed = "ERR_CONVERSATION_CLOSED";

    /// <summary>The conversation is not closed, so the requested operation is rejected.</summary>
    public const string ConversationNotClosed = "ERR_CONVERSATION_NOT_CLOSED";

    /// <summary>The acting user is not a member of the channel being addressed.</summary>
    public const string NotChannelMember = "ERR_NOT_CHANNEL_MEMBER";

    /// <summary>The channel is archived, so mutating endpoints reject it.</summary>
    public const string ChannelArchived = "ERR_CHANNEL_ARCHIVED";

    /// <summary>The message can no longer be edited (window elapsed or it was deleted).</summary>
    public const string MessageNotEditable = "ERR_MESSAGE_NOT_EDITABLE";

    /// <summary>A history pagination cursor could not be decoded.</summary>
    public const string InvalidCursor = "ERR_INVALID_CURSOR";

    /// <summary>A conversation id is malformed.</summary>
    public const string InvalidConversation = "ERR_INVALID_CONVERSATION";

    /// <summary>An uploaded attachment id is malformed.</summary>
    public const string InvalidAttachment = "ERR_INVALID_ATTACHMENT";

    /// <summary>An uploaded file is too large.</summary>
    public const string FileTooLarge = "ERR_FILE_TOO_LARGE";

    /// <summary>A user token is required for this call; API tokens are rejected.</summary>
    public const string UserTokenRequired = "ERR_USER_TOKEN_REQUIRED";

    /// <summary>The requested resource does not exist.</summary>
    public const string NotFound = "ERR_NOT_FOUND";

    /// <summary>The caller is not allowed to access the resource.</summary>
    public const string Forbidden = "ERR_FORBIDDEN";

    /// <summary>Automatic translation is unavailable right now.</summary>
    public const string TranslationUnavailable = "ERR_TRANSLATION_UNAVAILABLE";

    /// <summary>Fetching a widget config or similar read failed.</summary>
    public const string FetchFailed = "ERR_FETCH_FAILED";

    /// <summary>An update failed.</summary>
    public const string UpdateFailed = "ERR_UPDATE_FAILED";

    /// <summary>An emoji reaction was rejected as unsupported.</summary>
    public const string InvalidEmoji = "ERR_INVALID_EMOJI";

    /// <summary>The server hit an unexpected error.</summary>
    public const string InternalError = "ERR_INTERNAL_ERROR";

    /// <summary>A request body failed server-side validation.</summary>
    public const string ValidationError = "ERR_VALIDATION_ERROR";

    /// <summary>A search/autocomplete query was too short to be valid.</summary>
    public const string QueryTooShort = "ERR_QUERY_TOO_SHORT";

    /// <summary>A required identifier was malformed.</summary>
    public const string InvalidId = "ERR_INVALID_ID";

    /// <summary>A visitor identifier was invalid.</summary>
    public const string InvalidVisitor = "ERR_INVALID_VISITOR";

    /// <summary>A company identifier was invalid.</summary>
    public const string InvalidCompany = "ERR_INVALID_COMPANY";

    /// <summary>No chat widget is configured for the tenant.</summary>
    public const string NoWidget = "ERR_NO_WIDGET";

    /// <summary>A chat widget was not found or is disabled.</summary>
    public const string InvalidWidget = "ERR_INVALID_WIDGET";

    /// <summary>A resource could not be created.</summary>
    public const string CreateFailed = "ERR_CREATE_FAILED";

    /// <summary>The request carried no audio.</summary>
    public const string VoiceNoAudio = "ERR_VOICE_NO_AUDIO";

    /// <summary>The inbound audio exceeds the size cap.</summary>
    public const string VoiceTooLarge = "ERR_VOICE_TOO_LARGE";

    /// <summary>The inbound audio is not a recognised format.</summary>
    public const string VoiceBadFormat = "ERR_VOICE_BAD_FORMAT";

    /// <summary>The inbound audio is too short to transcribe.</summary>
    public const string VoiceTooShort = "ERR_VOICE_TOO_SHORT";

    /// <summary>The inbound audio is too long.</summary>
    public const string VoiceTooLong = "ERR_VOICE_TOO_LONG";

    /// <summary>The audio could not be understood.</summary>
    public const string VoiceUnintelligible = "ERR_VOICE_UNINTELLIGIBLE";

    /// <summary>The tenant's plan does not include Silent Voice.</summary>
    public const string VoiceNotInPlan = "ERR_VOICE_NOT_IN_PLAN";

    /// <summary>The tenant's Silent Voice allowance is exhausted.</summary>
    public const string VoiceQuota = "ERR_VOICE_QUOTA";

    /// <summary>Silent Voice is temporarily unavailable.</summary>
    public const string VoiceUnavailable = "ERR_VOICE_UNAVAILABLE";

    /// <summary>Any other Silent Voice failure.</summary>
    public const string VoiceFailed = "ERR_VOICE_FAILED";

    /// <summary>The rate-limiter is unavailable, so the request is rejected.</summary>
    public const string RateLimitUnavailable = "ERR_RATE_LIMIT_UNAVAILABLE";

    /// <summary>An assignment targeted a Lite-seat agent.</summary>
    public const string AssigneeLiteSeat = "ERR_ASSIGNEE_LITE_SEAT";

    /// <summary>No AI provider key is configured for the tenant.</summary>
    public const string AiNotConfigured = "ERR_AI_NOT_CONFIGURED";

    /// <summary>
    /// The <c>reason</c> under which the server reports a disabled plan feature &#8212; pair it with
    /// <see cref="FeatureNotAvailable"/>.
    /// </summary>
    public const string ReasonPlanDisabled = "plan_disabled";

    /// <summary>
    /// True when the <c>reason</c> names an exhausted AI budget.
    /// </summary>
    public static bool IsAiQuotaReason(string? reason) =>
        reason is "copilot_exhausted" or "tokens_exhausted" or "budget_exhausted";

    /// <summary>True when the failure means the acting user may not perform the operation (any permission-denied shape).</summary>
    public static bool IsPermissionError(string? code) => code is PermissionDenied or RbacNoRole or Forbidden;

    /// <summary>True when the failure is an authentication problem (the <c>ERR_AUTH_*</c> family).</summary>
    public static bool IsAuthError(string? code) => code?.StartsWith("ERR_AUTH_", StringComparison.Ordinal) == true;

    /// <summary>True when the failure is a plan / subscription restriction rather than a transient or permission error.</summary>
    public static bool IsPlanRestriction(string? code) =>
        code is FeatureNotAvailable or PlanLimitReached or TenantReadOnly;
}
