/*
 * Holds the string names of realtime events as constants, plus two enums: one sorts a received
 * signal into a category and one names a connection state. Most names are lowercase and dotted,
 * with the prefix giving the area (conversation, message, team, ai, typing, agent).
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// Const values are copied into any assembly that references them at compile time, so changing a
/// string here means rebuilding those callers too.
/// </summary>
public static class RealtimeEventNames
{
    /// <summary>
    /// These first three names have no prefix and use underscores, unlike the dotted names that
    /// follow.
    /// </summary>
    public const string Error = "error";
    public const string SessionRevoked = "session_revoked";
    public const string MaintenanceMode = "maintenance_mode";
    public const string NotificationNew = "notification.new";
    public const string ConversationNew = "conversation.new";
    public const string MessageNew = "message.new";
    public const string ConversationAssigned = "conversation.assigned";
    public const string ConversationClosed = "conversation.closed";
    public const string ConversationTransferred = "conversation.transferred";
    public const string ConversationReopened = "conversation.reopened";
    public const string ConversationAiDisabled = "conversation.ai_disabled";
    public const string ConversationAiResumed = "conversation.ai_resumed";
    public const string AiHandoff = "ai.handoff";
    public const string TypingStart = "typing.start";
    public const string TypingStop = "typing.stop";
    public const string TypingPreview = "typing.preview";
    public const string VisitorPresenceUpdate = "visitor.presence.update";
    public const string AiStreamStart = "ai.stream.start";
    public const string AiStreamDelta = "ai.stream.delta";
    public const string AiStreamEnd = "ai.stream.end";
    public const string CopilotThinking = "copilot.thinking";
    public const string CopilotSuggestion = "copilot.suggestion";
    public const string MessageReaction = "message.reaction";
    public const string MessageRead = "message.read";
    public const string MessageTranslated = "message.translated";
    public const string MessageTranslationFailed = "message.translation_failed";
    public const string ConversationTranslationChanged = "conversation.translation_changed";
    public const string TeamMessageNew = "team.message.new";
    public const string TeamMessageUpdated = "team.message.updated";
    public const string TeamMessageRemoved = "team.message.removed";
    public const string TeamRead = "team.read";
    public const string TeamChannelUpdated = "team.channel.updated";
    public const string TeamChannelAdded = "team.channel.added";
    /// <summary>
    /// Join and Leave have no area prefix.
    /// </summary>
    public const string Join = "join";
    public const string Leave = "leave";
    /// <summary>
    /// The C# names drop the "agent." prefix that their string values carry.
    /// </summary>
    public const string Heartbeat = "agent.heartbeat";
    public const string Idle = "agent.idle";
    public const string Active = "agent.active";
}

/// <summary>
/// None has the value 0, so an unset RealtimeSignal reads as None. Being internal, the enum is
/// visible only inside this assembly.
/// </summary>
internal enum RealtimeSignal
{
    None,
    Unauthorized,
    SessionRevoked,
    Maintenance,
    OtherError,
}

/// <summary>
/// Stopped has the value 0, so a RealtimeState field that is never assigned reads as Stopped.
/// </summary>
public enum RealtimeState
{
    Stopped,
    Connecting,
    Connected,
    Reconnecting,
    Maintenance,
    Unavailable,
}
