using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// One message of the open team channel. A message of one's own starts as a pending copy and
/// takes the server's message once it is stored; a failed one keeps what it carried for a retry.
/// </summary>
public sealed partial class TeamChatMessageViewModel : ViewModelBase
{
    private readonly OwnIdentity _me;
    private readonly Func<bool> _isReadOnly;

    /// <param name="isReadOnly">Whether the agent may only read (a lite seat, a read-only workspace,
    /// an archived channel); nothing can then be changed.</param>
    public TeamChatMessageViewModel(TeamMessage message, TeamChatViewModel parent, OwnIdentity me, Func<bool> isReadOnly)
    {
        ParentViewModel = parent;
        _me = me;
        _isReadOnly = isReadOnly;
        Message = message;
        State = MessageDeliveryState.Sent;
    }

    /// <summary>The agent's own message on its way: it keeps its text, so a retry sends the same.</summary>
    public static TeamChatMessageViewModel Pending(string channelId, string text, DateTimeOffset now, TeamChatViewModel parent,
        OwnIdentity me, Func<bool> isReadOnly) =>
        new(new TeamMessage(string.Empty, channelId, null, me.AssignmentId, text, null, null, [], [], now, null, null),
            parent, me, isReadOnly) { State = MessageDeliveryState.Sending };

    /// <summary>The message as the server last sent it, or as it was composed while pending.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SenderLabel), nameof(Initials), nameof(HasMentionForCurrentUser),
        nameof(IsRemoved), nameof(DisplayMessage), nameof(HasText), nameof(HasThreadRoot), nameof(Attachments),
        nameof(HasAttachments), nameof(IsEdited), nameof(CreatedLabel), nameof(CanEdit), nameof(CanDelete), nameof(CanManageMessage))]
    public partial TeamMessage Message { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPending), nameof(IsFailed), nameof(IsSeen), nameof(CanEdit),
        nameof(CanDelete), nameof(CanManageMessage))]
    public partial MessageDeliveryState State { get; set; }

    public TeamChatViewModel ParentViewModel { get; }

    /// <summary>Empty while the message is pending.</summary>
    public string Id => Message.Id;

    public DateTimeOffset? CreatedAt => Message.CreatedAt;

    public string SenderLabel => IsOutgoing
        ? _me.DisplayName
        : Message.Sender?.DisplayName is { Length: > 0 } name ? name : L.TeamUnknownPerson;

    public string Initials => ChatFormatting.Initials(SenderLabel);

    public bool IsOutgoing => _me.Is(Message.AuthorId);

    public bool IsIncoming => !IsOutgoing;

    public bool HasMentionForCurrentUser => IsIncoming && Message.Mentions.Any(_me.Is);

    public bool IsRemoved => Message.RemovedAt is not null;

    public bool IsPending => State == MessageDeliveryState.Sending;

    public bool IsFailed => State == MessageDeliveryState.Failed;

    /// <summary>Another member has read the channel up to this message or later.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSeen))]
    public partial bool IsReadByOthers { get; set; }

    public bool IsSeen => IsOutgoing && State == MessageDeliveryState.Sent && IsReadByOthers && !IsRemoved;

    public bool CanEdit => CanDelete && Message.Content.Length > 0;

    public bool CanDelete => IsOutgoing && State == MessageDeliveryState.Sent && !IsRemoved && !_isReadOnly();

    public bool CanManageMessage => CanEdit || CanDelete;

    public string DisplayMessage => IsRemoved ? L.TeamMessageRemoved : Message.Content;

    public bool HasText => DisplayMessage.Length > 0;

    public bool HasThreadRoot => Message.ConversationId is not null && !IsRemoved;

    public IReadOnlyList<TeamAttachmentItemViewModel> Attachments { get; private set; } = [];

    public bool HasAttachments => Attachments.Count > 0;

    public bool IsEdited => Message.EditedAt is not null && !IsRemoved;

    public string CreatedLabel => Message.CreatedAt is { } created ? ChatFormatting.MessageTime(created) : string.Empty;

    /// <summary>A file already shown keeps its card, so a loaded preview stays when the server's copy arrives.</summary>
    partial void OnMessageChanged(TeamMessage value) =>
        Attachments = [.. value.Attachments.Select(a => Attachments.FirstOrDefault(shown => shown.Id == a.Id) ?? new TeamAttachmentItemViewModel(a))];

    /// <summary>Takes the server's version of the message (stored, edited or removed).</summary>
    public void Apply(TeamMessage message)
    {
        Message = message;
        State = MessageDeliveryState.Sent;
    }

    /// <summary>Whether edit and delete are still offered, asked again each time the actions open.</summary>
    public void RefreshActions()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanManageMessage));
    }
}
