namespace BelvoLor.Client.Realtime;

public static class NotificationKinds
{
    /// <summary>
    /// Two naming styles coexist: dotted event names and flat snake_case names; both are matched as
    /// exact, case-sensitive strings.
    /// </summary>
    public const string HandoffReceived = "conversation.handoff_received";
    public const string AssignedToMe = "conversation.assigned_to_me";
    public const string NewMessageInMyConversation = "message.new_in_my_conversation";
    public const string NewConversation = "new_conversation";
    public const string ChatTransferred = "chat_transferred";
    public const string ChatAssigned = "chat_assigned";
    public const string TeamMessage = "team_message";
    public const string TeamMessageEvent = "team.message";

    public static bool IsTeamMessage(string kind) => kind == TeamMessage || kind == TeamMessageEvent;

    /// <summary>
    /// Team message kinds are not in this set, so a team message never raises a high-priority alert
    /// on kind alone.
    /// </summary>
    public static bool IsHighPriority(string kind) =>
        kind == HandoffReceived ||
        kind == AssignedToMe ||
        kind == NewConversation ||
        kind == ChatTransferred ||
        kind == ChatAssigned;
}
