namespace BelvoLor.Client.Api;

/// <summary>
/// Message content type enum values sent by API v1.
/// </summary>
public static class ContentTypes
{
    /// <summary>Plain text message content.</summary>
    public const string Text = "text";

    /// <summary>File message content.</summary>
    public const string File = "file";

    /// <summary>Image message content.</summary>
    public const string Image = "image";

    /// <summary>System message content.</summary>
    public const string System = "system";

    /// <summary>HTML message content.</summary>
    public const string Html = "html";

    /// <summary>Structured booking card content.</summary>
    public const string BookingCard = "booking_card";

    /// <summary>Structured agent takeover card content.</summary>
    public const string AgentTakeover = "agent_takeover";

    /// <summary>Structured AI resumed card content.</summary>
    public const string AiResumed = "ai_resumed";

    /// <summary>Structured handoff reason card content.</summary>
    public const string HandoffReason = "handoff_reason";

    /// <summary>Structured conversation transferred card content.</summary>
    public const string ConversationTransferred = "conversation_transferred";

    /// <summary>Structured conversation reopened card content.</summary>
    public const string ConversationReopened = "conversation_reopened";
}

/// <summary>
/// Conversation status enum values sent by API v1.
/// </summary>
public static class ConversationStatuses
{
    /// <summary>Open conversation status.</summary>
    public const string Open = "open";

    /// <summary>Assigned conversation status.</summary>
    public const string Assigned = "assigned";

    /// <summary>Pending conversation status.</summary>
    public const string Pending = "pending";

    /// <summary>Handoff conversation status.</summary>
    public const string Handoff = "handoff";

    /// <summary>Closed conversation status.</summary>
    public const string Closed = "closed";
}

/// <summary>
/// Conversation priority enum values sent by API v1, lowest first.
/// </summary>
public static class Priorities
{
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
    public const string Urgent = "urgent";

    public static IReadOnlyList<string> All { get; } = [Low, Normal, High, Urgent];
}

/// <summary>
/// The agent's own availability values.
/// </summary>
public static class AvailabilityStatuses
{
    public const string Online = "online";
    public const string Busy = "busy";
    public const string Offline = "offline";

    public static IReadOnlyList<string> All { get; } = [Online, Busy, Offline];
}

/// <summary>
/// Agent feedback on a copilot suggestion.
/// </summary>
public enum CopilotFeedback
{
    /// <summary>Agent approved the suggestion exactly as shown.</summary>
    Accepted,

    /// <summary>Agent edited the suggestion before sending (or approving).</summary>
    Edited,

    /// <summary>
    /// Agent dismissed the suggestion's preview without sending.
    /// </summary>
    Dismissed,
}

/// <summary>
/// Knowledge hit confidence levels.
/// </summary>
public static class KnowledgeConfidence
{
    /// <summary>High confidence citation.</summary>
    public const string High = "high";

    /// <summary>Medium confidence citation.</summary>
    public const string Medium = "medium";

    /// <summary>Low confidence citation.</summary>
    public const string Low = "low";
}

/// <summary>
/// Knowledge source types.
/// </summary>
public static class KnowledgeSourceTypes
{
    /// <summary>Visitor FAQ article source.</summary>
    public const string Article = "article";

    /// <summary>Agent snippet source.</summary>
    public const string Snippet = "snippet";
}

/// <summary>
/// Sender type enum values sent by API v1.
/// </summary>
public static class SenderTypes
{
    /// <summary>Message sender is a visitor.</summary>
    public const string Visitor = "visitor";

    /// <summary>Message sender is an agent.</summary>
    public const string Agent = "agent";

    /// <summary>Message sender is a bot.</summary>
    public const string Bot = "bot";

    /// <summary>Message sender is the system.</summary>
    public const string System = "system";

    /// <summary>Message is a note.</summary>
    public const string Note = "note";
}

/// <summary>
/// Internal-team channel kinds and member roles.
/// </summary>
public static class TeamChannelKinds
{
    /// <summary>Two-member direct channel.</summary>
    public const string Direct = "direct";

    /// <summary>Channel with more than two members.</summary>
    public const string Group = "group";

    /// <summary>Channel owner member role.</summary>
    public const string Owner = "owner";

    /// <summary>Channel member role.</summary>
    public const string Member = "member";
}

/// <summary>
/// Internal-team presence values.
/// </summary>
public static class TeamPresence
{
    /// <summary>Member is online.</summary>
    public const string Online = "online";

    /// <summary>Member is away.</summary>
    public const string Away = "away";

    /// <summary>Member is offline.</summary>
    public const string Offline = "offline";
}

/// <summary>
/// Why a file transfer failed.
/// </summary>
public enum FileTransferFailure
{
    /// <summary>The URL was malformed or unusable.</summary>
    InvalidUrl,
    /// <summary>The server rejected the request.</summary>
    Rejected,
    /// <summary>Transport or file-write failure.</summary>
    Network,
    /// <summary>The transfer made no progress.</summary>
    Stalled
}
