using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>One row of the inbox: the visitor, the last words known, status, time, unread count
/// and the visitor's presence dot.</summary>
public sealed partial class ConversationItemViewModel : ViewModelBase
{
    public ConversationItemViewModel(Conversation conversation)
    {
        Conversation = conversation;
        Presence = conversation.VisitorPresence ?? "offline";
        UnreadCount = conversation.UnreadCount;
        LastActivityAt = conversation.LastMessageAt;
        LastMessagePreview = conversation.Subject;
    }

    /// <summary>When the last message this client saw arrive was written.</summary>
    private DateTimeOffset? _liveMessageAt;

    public Conversation Conversation { get; private set; }

    public string Id => Conversation.Id;

    public string? VisitorId => Conversation.VisitorId;

    public string DisplayName => ConversationText.VisitorName(Conversation);

    /// <summary>The text of the last message this client saw arrive; until one arrives, or once a
    /// reload knows a later one, the subject stands in.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastMessagePreview))]
    public partial string? LastMessagePreview { get; private set; }

    public bool HasLastMessagePreview => !string.IsNullOrEmpty(LastMessagePreview);

    public string StatusText => L.Status(Conversation.Status);

    public bool IsHandoff => Conversation.Status == "handoff";

    /// <summary>Only high and urgent are called out on the row; normal and low stay quiet.</summary>
    public bool HasPriority => Conversation.Priority is "high" or "urgent";

    public string PriorityText => L.Priority(Conversation.Priority);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TimeText))]
    public partial DateTimeOffset? LastActivityAt { get; private set; }

    public string TimeText => LastActivityAt is { } at ? ChatFormatting.ConversationTimestamp(at) : string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread))]
    public partial int UnreadCount { get; set; }

    public bool HasUnread => UnreadCount > 0;

    /// <summary>The visitor's presence ("online", "idle", "offline"), for the dot.</summary>
    [ObservableProperty]
    public partial string Presence { get; set; }

    /// <summary>The row of the conversation shown beside the list.</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>A fresher copy from a list reload; a preview from a live message is kept unless
    /// the reload knows a later message.</summary>
    public void Update(Conversation conversation)
    {
        Conversation = conversation;
        Presence = conversation.VisitorPresence ?? Presence;
        UnreadCount = conversation.UnreadCount;
        if (conversation.LastMessageAt > LastActivityAt || LastActivityAt is null)
            LastActivityAt = conversation.LastMessageAt;
        if (_liveMessageAt is null || conversation.LastMessageAt > _liveMessageAt)
            LastMessagePreview = conversation.Subject;
        // Every computed text reads the new conversation.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>A message that arrived live: its words become the preview and its time the row's.</summary>
    public void Apply(Message message)
    {
        // A file message carries the file's name as its content. A system line (a takeover, a
        // transfer) carries a key rather than words, so the preview keeps what it showed.
        if (message.SenderType != SenderTypes.System)
            LastMessagePreview = message.Content;

        LastActivityAt = _liveMessageAt = message.CreatedAt;
    }
}
