using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>How the people of a conversation read in the pane.</summary>
public static class ConversationText
{
    /// <summary>An unnamed visitor is called by the generic label.</summary>
    public static string VisitorName(Conversation conversation) =>
        conversation.VisitorName is { Length: > 0 } name ? name : L.Visitor;

    public static string? VisitorId(Conversation conversation) => conversation.VisitorId;

    /// <summary>Empty while nobody has the conversation, so the header leaves the part out.</summary>
    public static string Assignment(Conversation conversation, OwnIdentity me) => conversation.AssignedUserId switch
    {
        null => string.Empty,
        var id when me.Is(id) => L.AssignedToYou,
        _ => L.AssignedTo(PersonName(conversation.AssignedUser) ?? L.Agent),
    };

    /// <summary>Null when the server did not embed the person.</summary>
    public static string? PersonName(UserInfo? user) => user?.DisplayName;
}
