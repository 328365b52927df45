using System.Net;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Services;

/// <summary>What the user is told about a failure, and where they can act on it.</summary>
/// <param name="LinkText">The link's label, set only together with <paramref name="Link"/>.</param>
/// <param name="Link">A page where the cause can be dealt with, e.g. the plan in the web app.</param>
public sealed record UserError(string Message, string? LinkText = null, Uri? Link = null);

/// <summary>
/// Turns any failure into words for the user: the server's error codes into their texts, plan
/// and workspace restrictions with a link to the web app, transport failures into "offline" or
/// "timeout". Unknown codes fall back to the HTTP status, anything else to "unexpected".
/// </summary>
public static class ApiErrorText
{
    public static UserError Describe(Exception exception) => exception switch
    {
        PlanRestrictionException => Billing(exception.Message),
        UserMessageException => new(exception.Message),
        ApiException api => Describe(api),
        SessionExpiredException => new(L.SessionExpired),
        FileTransferException { Failure: FileTransferFailure.Stalled } => new(L.TransferStalled),
        FileTransferException { Failure: FileTransferFailure.Rejected, StatusCode: { } status } =>
            new(L.StorageRejected((int)status)),
        FileTransferException { Failure: FileTransferFailure.Network } or HttpRequestException => new(L.ErrorOffline),
        TimeoutException or TaskCanceledException => new(L.ErrorTimeout),
        _ => new(L.ErrorUnexpected),
    };

    private static UserError Describe(ApiException api) => api.Code switch
    {
        ApiErrorCodes.MaintenanceMode => new(L.ErrorMaintenance),
        ApiErrorCodes.NoMembership => new(L.ErrorNoMembership),
        ApiErrorCodes.TenantSuspended => Reactivate(L.ErrorTenantSuspended),
        ApiErrorCodes.TenantReadOnly => Reactivate(L.ErrorTenantReadOnly),
        ApiErrorCodes.FeatureNotAvailable => Billing(ApiErrorCodes.IsAiQuotaReason(api.Detail("reason"))
            ? L.ErrorAiQuota
            : L.ErrorFeatureNotInPlan(api.Detail("feature") ?? string.Empty)),
        ApiErrorCodes.PlanLimitReached => Billing(L.ErrorPlanLimit),
        ApiErrorCodes.LiteSeatRestricted => new(L.ErrorLiteSeat),
        ApiErrorCodes.AssigneeLiteSeat => new(L.ErrorAssigneeLiteSeat),
        ApiErrorCodes.AiNotConfigured => new(L.CopilotBlockedAiNotConfigured),
        ApiErrorCodes.ChannelArchived => new(L.ErrorChannelArchived),
        ApiErrorCodes.NotChannelMember => new(L.TeamNotMemberAnymore),
        ApiErrorCodes.InvalidConversation => new(L.ErrorInvalidConversation),
        ApiErrorCodes.MessageNotEditable => new(L.ErrorMessageNotEditable),
        ApiErrorCodes.FileTooLarge => new(L.ErrorFileTooLarge),
        ApiErrorCodes.InvalidAttachment => new(L.ErrorInvalidAttachment),
        ApiErrorCodes.FileUploadsDisabled => new(L.UploadsDisabled),
        ApiErrorCodes.FileMimeMismatch => new(L.FileMimeMismatch),
        ApiErrorCodes.TranslationUnavailable => new(L.ErrorTranslationUnavailable),
        ApiErrorCodes.FetchFailed => new(L.ErrorFetchFailed),
        ApiErrorCodes.UpdateFailed => new(L.ErrorUpdateFailed),
        ApiErrorCodes.ConversationClosed => new(L.ErrorConversationClosed),
        ApiErrorCodes.ConversationNotClosed => new(L.ErrorConversationNotClosed),
        ApiErrorCodes.UserNotInTenant => new(L.ErrorUserNotInTenant),
        ApiErrorCodes.NoteTooLong => new(L.ErrorNoteTooLong),
        ApiErrorCodes.InvalidDepartment => new(L.ErrorInvalidDepartment),
        ApiErrorCodes.DepartmentNoAgents => new(L.ErrorDepartmentNoAgents),
        ApiErrorCodes.InvalidVisitor => new(L.ErrorInvalidVisitor),
        var code when ApiErrorCodes.IsPermissionError(code) => new(L.ErrorPermission),
        var code when ApiErrorCodes.IsAuthError(code) => new(L.ErrorAuth),
        _ when api.StatusCode == HttpStatusCode.TooManyRequests && api.RetryAfter is { } wait =>
            new(L.ErrorRateLimited((int)Math.Ceiling(wait.TotalSeconds))),
        _ => new(L.ErrorHttp((int)api.StatusCode)),
    };

    /// <summary>A plan restriction: the plan can be changed in the web app.</summary>
    private static UserError Billing(string message) => new(message, L.BillingLink, AppConfiguration.WebAppUrl);

    /// <summary>A suspended or read-only workspace: it is reactivated in the web app.</summary>
    private static UserError Reactivate(string message) => new(message, L.ReactivateLink, AppConfiguration.WebAppUrl);
}

/// <summary>A failure already put in the user's words (an L text), shown as it is.</summary>
public sealed class UserMessageException(string message) : Exception(message);

/// <summary>A feature the workspace's plan does not include, in the user's words; shown with a
/// link to the plan.</summary>
public sealed class PlanRestrictionException(string message) : Exception(message);
