/*
 * Immutable records describe team request bodies for direct conversations, channel and membership
 * changes, member lists, creation, sending, read markers, edits and upload metadata.
 */
namespace BelvoLor.Client.Api;

internal sealed record TeamDirectRequest(string UserId);
internal sealed record TeamUpdateChannelRequest(string? Name, bool? IsArchived);
internal sealed record TeamMembershipRequest(bool IsMuted);
internal sealed record TeamMembersRequest(IReadOnlyList<string> UserIds);
internal sealed record TeamCreateRequest(string? Name, IReadOnlyList<string>? MemberIds);
internal sealed record TeamChannelUpdateRequest(string? Name, bool? IsArchived);
/// <summary>
/// ConversationId and FileIds are nullable, so a message can be built without either.
/// </summary>
internal sealed record TeamSendRequest(string Content, string? ConversationId, IReadOnlyList<string>? FileIds);
internal sealed record TeamReadRequest(string MessageId);
internal sealed record TeamEditRequest(string Content);
/// <summary>
/// Size is a long, so byte counts above the int range fit.
/// </summary>
internal sealed record TeamUploadRequest(string Filename, string MimeType, long Size);
