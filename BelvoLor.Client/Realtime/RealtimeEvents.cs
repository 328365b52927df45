/*
 * Defines immutable records for realtime server messages: a generic envelope with an event name, a
 * raw JSON payload and an optional room, plus typed records for typing, notifications, visitor
 * presence, copilot suggestions, team chat, translations and reactions. Each record compares by
 * value, so two events with equal fields are equal.
 */
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// One server envelope. <see cref="Data"/> is <c>default</c> (kind Undefined) when the envelope
/// carries none.
/// </summary>
public sealed record RealtimeEvent(string Event, JsonElement Data, string? Room);

public sealed record TypingEvent(string ConversationId, string? SenderType, string? SenderId, bool IsTyping, string? Preview);

public sealed record NotificationEvent(
    string? Id, string? Kind, string? Title, string? Body, string? Url, string? ConversationId,
    DateTimeOffset? Timestamp, string? ChannelId, bool IsMention);

public sealed record VisitorPresenceEvent(string VisitorId, string Status, DateTimeOffset? LastSeenAt);

public sealed record CopilotSuggestionEvent(
    string ConversationId, string SuggestionId, string Text)
{
    /// <summary>
    /// Defaults to an empty array, so Sources can be enumerated without a null check when it is not
    /// set.
    /// </summary>
    public IReadOnlyList<KnowledgeSource> Sources { get; init; } = Array.Empty<KnowledgeSource>();
}

public sealed record TeamChatEvent(
    string Name, string? ChannelId, string? MessageId, string UserId, bool? IsMuted,
    TeamMessage? Message, bool IsValid);

public sealed record TranslationEvent(string MessageId, string Target, string? Content, bool Failed);

public sealed record ReactionEvent(
    string MessageId, string Emoji, string? EmojiChar, string ReactorType, string ReactorId,
    string Action)
{
    public const string Agent = "agent";
}
