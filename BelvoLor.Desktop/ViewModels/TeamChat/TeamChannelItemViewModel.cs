using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>A team channel as the lists show it.</summary>
public sealed partial class TeamChannelItemViewModel : ViewModelBase
{
    public TeamChannelItemViewModel(TeamChannel channel)
    {
        Channel = channel;
        UnreadCount = channel.UnreadCount;
        IsMuted = channel.IsMuted;
    }

    /// <summary>
    /// A direct chat is named after the other person, a group after itself; either falls back to
    /// a placeholder when the server sent no name.
    /// </summary>
    public static string TitleOf(TeamChannel channel) => channel.IsDirect
        ? channel.Peer?.DisplayName is { Length: > 0 } peer ? peer : L.TeamUnknownPerson
        : channel.Name is { Length: > 0 } name ? name : L.TeamUnnamedChannel;

    /// <summary>The channel as the server last sent it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Initials), nameof(IsArchived), nameof(LastMessageText),
        nameof(HasLastMessage))]
    public partial TeamChannel Channel { get; private set; }

    public string Id => Channel.Id;

    public bool IsDirect => Channel.IsDirect;

    public string Title => TitleOf(Channel);

    public string Initials => ChatFormatting.Initials(Title);

    public bool IsArchived => Channel.IsArchived;

    /// <summary>The last message's text; a file-only message shows its attachment count.</summary>
    public string LastMessageText => Channel.LastMessage switch
    {
        null => string.Empty,
        { RemovedAt: not null } => L.TeamMessageRemoved,
        { Content.Length: > 0 } last => last.Content,
        { Attachments.Count: > 0 } last => L.TeamAttachments(last.Attachments.Count),
        { ConversationId: not null } => L.TeamConversationReference,
        _ => string.Empty,
    };

    public bool HasLastMessage => LastMessageText.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread), nameof(UnreadText), nameof(AutomationName))]
    public partial int UnreadCount { get; set; }

    public bool HasUnread => UnreadCount > 0;

    public string UnreadText => UnreadCount > 99 ? "99+" : UnreadCount.ToString(L.Culture);

    [ObservableProperty]
    public partial bool IsMuted { get; set; }

    /// <summary>The open channel's row is marked.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string AutomationName => HasUnread ? $"{Title}, {L.TeamUnreadRow(UnreadCount)}" : Title;

    /// <summary>The search matches the name or, for a group, any member's name.</summary>
    public bool Matches(string query) =>
        query.Length == 0
        || Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || Channel.Members?.Any(m => m.User.DisplayName?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true) == true;

    public void Update(TeamChannel channel)
    {
        Channel = channel;
        UnreadCount = channel.UnreadCount;
        IsMuted = channel.IsMuted;
    }

    /// <summary>A message posted in the channel becomes its last message.</summary>
    public void ShowLast(TeamMessage message)
    {
        if (Channel.LastMessage?.CreatedAt > message.CreatedAt)
            return;
        Channel = Channel with { LastMessage = message, LastMessageAt = message.CreatedAt };
    }
}
