/*
 * Internal records shaped like server response bodies; each wraps one entity or a list, and the
 * list forms also carry Total and Page counts for paging.
 */
namespace BelvoLor.Client.Api;

using BelvoLor.Client.Auth;

// ─── Auth / profile envelopes ─────────────────────────────────────────────────

internal sealed record ProfileResponse(UserInfo User);

internal sealed record TenantListResponse(List<TenantMembership> Tenants);

// ─── Conversations ────────────────────────────────────────────────────────────

internal sealed record ConversationListResponse(
    List<Conversation> Conversations,
    int Total,
    int Page);

internal sealed record ConversationResponse(Conversation Conversation);

// ─── Messages ─────────────────────────────────────────────────────────────────

internal sealed record MessageListResponse(
    List<Message> Messages,
    System.Text.Json.JsonElement? Reactions,
    int Total,
    int Page);

internal sealed record MessageResponse(Message Message);
