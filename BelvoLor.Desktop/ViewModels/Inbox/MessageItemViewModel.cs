namespace BelvoLor.Desktop.ViewModels.Inbox;

using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

public partial class MessageItemViewModel : ViewModelBase
{
    /// <summary>
    /// The attachment's image bytes for the inline preview. Null until they are loaded, or when there is none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    public partial byte[]? PreviewBytes { get; set; }

    /// <summary>
    /// An empty array counts as no preview, just like null.
    /// </summary>
    public bool HasPreview => PreviewBytes is { Length: > 0 };

    /// <summary>Whether the attachment is currently being downloaded.</summary>
    [ObservableProperty]
    public partial bool IsDownloading { get; set; }

    /// <summary>Whether this is one of my messages (right-hand bubble).</summary>
    public bool IsMine { get; }

    /// <summary>My own agent message: the teal bubble.</summary>
    public bool IsOwnBubble => Kind == MessageKind.OwnAgent;

    /// <summary>My own file attachment: the teal bubble too, same as text and images of mine.</summary>
    public bool IsOwnFile => Kind == MessageKind.File && IsMine;

    /// <summary>An attachment someone else sent: the grey left bubble, with a download control.</summary>
    public bool IsOtherFile => Kind == MessageKind.File && !IsMine;

    /// <summary>An incoming message from the visitor, another agent or the bot, or a file they sent: the left gray bubble.</summary>
    public bool IsOtherBubble => Kind is MessageKind.Visitor or MessageKind.OtherAgent or MessageKind.Bot || IsOtherFile;

    /// <summary>A bot message.</summary>
    public bool IsBot => Kind == MessageKind.Bot;

    /// <summary>A file attachment: an open/download control.</summary>
    public bool IsFile => Kind == MessageKind.File;

    /// <summary>A note: subdued text, left-aligned.</summary>
    public bool IsNote => Kind == MessageKind.Note;

    /// <summary>A system line: centered gray text.</summary>
    public bool IsSystemLine => Kind == MessageKind.System;

    /// <summary>The bot's reason for a handoff: a colored accent with a header.</summary>
    public bool IsHandoffReason => Kind == MessageKind.HandoffReason;

    /// <summary>
    /// Confirm can replace the timestamp with the server's, so the time text, day label and day
    /// grouping are raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeText), nameof(DateSeparatorText), nameof(LocalDate))]
    public partial DateTimeOffset CreatedAt { get; private set; }
    /// <summary>Calendar date in the device's local zone — used to group messages by day.</summary>
    public DateOnly LocalDate => DateOnly.FromDateTime(CreatedAt.LocalDateTime);
    /// <summary>
    /// TimeText formats the full offset value; LocalDate converts to the device zone first, so the
    /// day is the local one.
    /// </summary>
    public string TimeText => ChatFormatting.MessageTime(CreatedAt);
    /// <summary>A date divider for this message's day ("Today", "Yesterday", or a full date).</summary>
    public string DateSeparatorText => ChatFormatting.DayLabel(LocalDate);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSending), nameof(IsSent), nameof(IsFailed), nameof(ShowSentTick))]
    public partial MessageDeliveryState DeliveryState { get; set; } = MessageDeliveryState.Sent;

    /// <summary>
    /// Other people's messages stay Sent by default, so IsMine keeps the spinner and failure marker
    /// off them.
    /// </summary>
    public bool IsSending => IsMine && DeliveryState == MessageDeliveryState.Sending;
    /// <summary>
    /// Unlike IsSending and IsFailed, this needs an agent message: my own file or note never shows
    /// the sent tick.
    /// </summary>
    public bool IsSent => Kind == MessageKind.OwnAgent && DeliveryState == MessageDeliveryState.Sent;
    public bool IsFailed => IsMine && DeliveryState == MessageDeliveryState.Failed;

    /// <summary>Whether this message can be deleted right now.</summary>
    [ObservableProperty]
    public partial bool CanDelete { get; set; }

    /// <summary>Whether this bubble opens its group: it carries the sender's avatar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAvatar))]
    public partial bool IsFirstInGroup { get; set; }

    /// <summary>Whether this bubble closes its group: it carries the timestamp.</summary>
    [ObservableProperty]
    public partial bool IsLastInGroup { get; set; }

    /// <summary>Whether to show a date divider above this bubble.</summary>
    [ObservableProperty]
    public partial bool ShowDateSeparator { get; set; }

    /// <summary>Whether to show the sender name above this bubble.</summary>
    [ObservableProperty]
    public partial bool ShowSenderName { get; set; }

    /// <summary>Whether the sender avatar column shows: incoming bubbles, only where a group opens.</summary>
    public bool ShowAvatar => IsOtherBubble && IsFirstInGroup;

    /// <summary>Marks the optimistic copy as sent, with the server's id and timestamp.</summary>
    public void Confirm(string id, DateTimeOffset createdAt)
    {
        // The server id replaces the "local-" id, which is what lets AcceptsReactions turn true
        // for this message.
        Id = id;
        CreatedAt = createdAt;
        // Setting Sent last also refreshes IsSent and ShowSentTick; ApplyRead has to run again
        // afterwards to pick up a read, since it ignores messages not yet sent.
        DeliveryState = MessageDeliveryState.Sent;
    }

    public string Id { get; private set; }
    public MessageKind Kind { get; }
    public string SenderKey { get; }
    public string SenderName { get; }
    public string SenderInitials { get; }
    /// <summary>The original text, free of any presentation — used when sending, translating, and copying.</summary>
    public string Text { get; }
    /// <summary>What the bubble shows: the original, or its translation while the toggle is on.</summary>
    [ObservableProperty]
    public partial string DisplayText { get; private set; }
    public string? Detail { get; private init; }
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    public string? FileId { get; private init; }
    public string? MimeType { get; private init; }
    public long? FileSize { get; private init; }
    /// <summary>Human-readable size of the attachment ("12.3 KB"), empty for a message with none.</summary>
    public string FileSizeText => FileSize is { } size ? ChatFormatting.FileSize(size) : string.Empty;

    /// <summary>Whether this message carries an attachment.</summary>
    public bool HasFileId => FileId is not null;

    /// <summary>The attachment's file name, sanitized for use on disk.</summary>
    public string SafeFileName => FileTypes.SanitizeFileName(Text);

    /// <summary>
    /// The decision rests on the sanitized name, the same name the file gets on disk.
    /// </summary>
    public bool CanOpenDirectly => HasFileId && FileTypes.CanOpenDirectly(SafeFileName);
    /// <summary>
    /// Every attachment is either openable directly or marked unsafe; a message with no attachment
    /// is neither.
    /// </summary>
    public bool IsUnsafeFile => HasFileId && !CanOpenDirectly;

    /// <summary>
    /// Whether this is an image small enough to render inline: never more than 2 MiB, with an image MIME type,
    /// or — only when there is no MIME type at all — an image file name.
    /// </summary>
    public bool CanShowPreview =>
        HasFileId &&
        FileSize <= FileActions.MaxPreviewBytes &&
        ((MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
         || (MimeType is null && FileTypes.IsImage(SafeFileName)));

    /// <summary>
    /// Whether the loaded message was already marked as read by the visitor.
    /// </summary>
    internal bool StoredReadByVisitor { get; private init; }

    /// Only incoming messages take reactions, and not one still in flight — the server has nothing to address
    /// the reaction to until the message id has been confirmed.
    internal bool AcceptsReactions => IsOtherBubble && !Id.StartsWith("local-", StringComparison.Ordinal);

    /// Set by the conversation: toggles a reaction on this message.
    internal Action<MessageItemViewModel, string>? ReactionToggle { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReactionRow))]
    public partial bool HasReactions { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReactionRow))]
    public partial bool CanReact { get; private set; }

    /// Whether the reaction row shows at all: there are reactions to show, or this message can still take one.
    public bool ShowReactionRow => HasReactions || CanReact;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSentTick))]
    public partial bool IsReadByVisitor { get; private set; }

    /// <summary>Mine, sent, unread: the single tick means "with the server"; read turns it into a double tick.</summary>
    public bool ShowSentTick => IsSent && !IsReadByVisitor;

    #region translation

    /// Whether this message may be translated at all.
    internal bool CanBeTranslated { get; private init; }
    /// The translation that came with the loaded message.
    internal string? StoredTranslation { get; private init; }
    /// Whether the loaded message already recorded that its translation failed.
    internal bool StoredFailedForMe { get; private init; }
    /// Whether the loaded message already recorded that the visitor's translation failed.
    internal bool StoredFailedForVisitor { get; private init; }
    internal string? SourceLanguage { get; private init; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranslationNote), nameof(ToggleTranslationText))]
    public partial bool HasTranslation { get; private set; }
    /// Whether the bubble currently shows the translation rather than the original.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranslationNote), nameof(ToggleTranslationText))]
    public partial bool IsShowingTranslation { get; private set; }
    /// Whether the server could not translate this message, as far as this viewer knows: a live event has said so,
    /// or the status stored with it was still in force. Cleared again by a translation actually arriving.
    [ObservableProperty]
    public partial bool TranslationFailed { get; private set; }
    /// Whether the visitor could not turn this agent's message around into their own language.
    [ObservableProperty]
    public partial bool VisitorTranslationFailed { get; private set; }
    /// The note under a translated bubble: the language it was translated from, or that the original is showing.
    public string TranslationNote => HasTranslation
        ? (IsShowingTranslation
            ? (string.IsNullOrEmpty(SourceLanguage) ? L.Translated : L.TranslatedFrom(L.LanguageName(SourceLanguage)))
            : L.TranslationShowingOriginal)
        : string.Empty;

    /// <summary>
    /// When there is no translation the note is empty, but the toggle text still reads as showing
    /// the translation.
    /// </summary>
    public string ToggleTranslationText => IsShowingTranslation ? L.ShowOriginal : L.ShowTranslation;

    /// Applies the translation state: the live translation if there is one, else the stored one, and whether the
    /// original is to be shown instead.
    internal void ApplyTranslation(bool enabled, string? liveText, bool liveFailedForMe, bool liveFailedForVisitor,
        bool showOriginal)
    {
        // A live translation takes precedence over the stored one.
        var text = liveText ?? StoredTranslation;
        // A translation equal to the original counts as none, so the toggle and note do not appear
        // for text that did not change.
        HasTranslation = enabled && CanBeTranslated && text is { Length: > 0 } && text != Text;
        IsShowingTranslation = HasTranslation && !showOriginal;
        // The null-forgiving operator holds because HasTranslation is only true when the text is
        // non-empty.
        DisplayText = IsShowingTranslation ? text! : Text;
        // A translation replacing the note is the retry succeeding; otherwise the failure is whatever the server
        // has said, from the response that loaded the messages or on the live stream since — and only while the
        // setting is on and this viewer can say anything about it at all.
        TranslationFailed = enabled && CanBeTranslated && !HasTranslation
            && (liveFailedForMe || StoredFailedForMe);
        // The visitor's failure only concerns my own agent messages, and does not depend on
        // CanBeTranslated.
        VisitorTranslationFailed = enabled && Kind == MessageKind.OwnAgent
            && (liveFailedForVisitor || StoredFailedForVisitor);
    }

    #endregion

    /// Reads the byte size from an attachment's metadata, if it carries one.
    private static long? SizeOf(JsonElement? metadata) =>
        metadata is { ValueKind: JsonValueKind.Object } m && m.TryGetProperty("size", out var size)
            && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var bytes) ? bytes : null;

    /// <summary>
    /// Defaults to an empty list so readers never meet null.
    /// </summary>
    internal IReadOnlyList<CopilotFeedbackItem> CopilotFeedback { get; set; } = [];

    private MessageItemViewModel(string id, MessageKind kind, string senderKey, string senderName, string text,
        DateTimeOffset createdAt, bool isMine)
    {
        Id = id;
        Kind = kind;
        SenderKey = senderKey;
        SenderName = senderName;
        SenderInitials = ChatFormatting.Initials(senderName);
        Text = text;
        DisplayText = text;
        IsMine = isMine;
        CreatedAt = createdAt;
    }

    /// <summary>
    /// The "local-" prefix marks the copy as unconfirmed until Confirm gives it the server's id.
    /// The sender key combines the kind and assignment id, so my agent messages and notes group
    /// apart.
    /// </summary>
    public static MessageItemViewModel Pending(MessageKind kind, string text, OwnIdentity me, DateTimeOffset now) =>
        new($"local-{Guid.NewGuid():N}", kind, $"{kind}:{me.AssignmentId}", me.DisplayName, text, now, isMine: true)
        {
            DeliveryState = MessageDeliveryState.Sending,
        };

    /// <summary>
    /// A message of the history or the live stream. A file keeps its name as text; a system card
    /// reads in the agent's language; translations are read for the agent's own language.
    /// </summary>
    public static MessageItemViewModel FromMessage(Message message, OwnIdentity me, string visitorName)
    {
        var metadata = message.Metadata;
        var content = message.Content ?? string.Empty;
        var fileId = JsonFields.String(metadata, "file_id");
        var mine = message.SenderType is SenderTypes.Agent or SenderTypes.Note && me.Is(message.SenderId);
        var kind = message.SenderType switch
        {
            _ when fileId is not null => MessageKind.File,
            SenderTypes.Visitor => MessageKind.Visitor,
            SenderTypes.Bot => MessageKind.Bot,
            SenderTypes.Note => MessageKind.Note,
            SenderTypes.Agent => mine ? MessageKind.OwnAgent : MessageKind.OtherAgent,
            _ when message.ContentType == ContentTypes.HandoffReason => MessageKind.HandoffReason,
            _ => MessageKind.System,
        };
        var text = kind switch
        {
            MessageKind.File => JsonFields.String(metadata, "filename") ?? content,
            MessageKind.HandoffReason => L.HandoffReason(JsonFields.String(metadata, "reason") ?? content),
            MessageKind.System => message.ContentType switch
            {
                ContentTypes.AgentTakeover => L.AgentTakeover,
                ContentTypes.AiResumed => L.AiResumed,
                ContentTypes.ConversationTransferred => L.ConversationTransferred,
                ContentTypes.ConversationReopened => L.ConversationReopened,
                _ => L.HandoffKey(content),
            },
            // An HTML answer (the bot's) reads as its text, not as markup.
            _ when message.ContentType == ContentTypes.Html => KnowledgeText.FromHtml(content),
            _ => content,
        };
        var senderName = mine ? me.DisplayName : message.SenderType switch
        {
            SenderTypes.Visitor => message.SenderName ?? visitorName,
            SenderTypes.Bot => L.Bot,
            SenderTypes.System => L.SystemSender,
            _ => message.SenderName ?? L.Agent,
        };
        // My own messages take the key Pending gives them, so a confirmed copy groups with them.
        var senderKey = $"{kind}:{(mine ? me.AssignmentId : message.SenderId ?? message.SenderType)}";
        return new(message.Id, kind, senderKey, senderName, text, message.CreatedAt, mine)
        {
            Detail = kind == MessageKind.HandoffReason ? JsonFields.String(metadata, "detail") : null,
            FileId = fileId,
            MimeType = JsonFields.String(metadata, "mime_type"),
            FileSize = SizeOf(metadata),
            StoredReadByVisitor = message.Seen,
            // Visitors' words are what the agent reads translated.
            CanBeTranslated = kind == MessageKind.Visitor,
            StoredTranslation = MessageTranslations.Translation(metadata, me.Language),
            StoredFailedForMe = MessageTranslations.Failed(metadata, me.Language),
            StoredFailedForVisitor = MessageTranslations.FailedOtherThan(metadata, me.Language),
            SourceLanguage = MessageTranslations.SourceLanguage(metadata),
        };
    }

    /// <summary>
    /// The reaction chips this message carries, in the keys' order.
    /// </summary>
    public ObservableCollection<ReactionChipViewModel> Reactions { get; } = new();

    /// <summary>
    /// Every key the choose-a-reaction menu offers, whether the message carries it or not. A chip for a key I
    /// already reacted with toggles it off again; one I did not adds it.
    /// </summary>
    public IReadOnlyList<ReactionChipViewModel> ReactionOptions { get; private set; }
        = Array.Empty<ReactionChipViewModel>();

    private string _reactionSignature = string.Empty;

    /// <summary>
    /// Puts this message's reactions on the screen. The signature skips rebuilding the chips when an update
    /// changed nothing.
    /// </summary>
    internal void ApplyReactions(IReadOnlyList<MessageReaction> reactions, bool canReact, IReadOnlyCollection<string> busy)
    {
        var accepting = canReact && AcceptsReactions;
        // The signature folds in every input that changes a chip: each reaction's key, count and
        // own-reaction flag, whether reacting is allowed, and the keys with a request in flight.
        // Two reactions "like" (3, mine) and "heart" (1, not mine), accepting, with "like" busy,
        // give "like:3:True;heart:1:False|True|like".
        var signature = string.Join(";", reactions.Select(r => $"{r.Emoji}:{r.Count}:{r.ReactedByMe}"))
                        + $"|{accepting}|{string.Join(",", busy)}";
        // CanReact is set before the early return so the row's visibility still follows an
        // unchanged signature.
        CanReact = accepting;
        if (signature == _reactionSignature) return;
        _reactionSignature = signature;

        // The chips are rebuilt from scratch, so a view holding an old chip keeps a stale object;
        // only the collection is current.
        Reactions.Clear();
        foreach (var reaction in reactions.OrderBy(r => ReactionKeys.Order(r.Emoji)))
            Reactions.Add(new ReactionChipViewModel(reaction.Emoji, reaction.EmojiChar, reaction.Count,
                reaction.ReactedByMe, accepting && ReactionKeys.IsKnown(reaction.Emoji) && !busy.Contains(reaction.Emoji),
                Toggle));

        // The menu is empty when the message does not accept reactions, so it never offers a chip
        // that would address an unconfirmed id.
        ReactionOptions = accepting
            ? ReactionKeys.All.Select(key => new ReactionChipViewModel(key, null, 0,
                reactions.Any(r => r.Emoji == key && r.ReactedByMe), !busy.Contains(key), Toggle)).ToList()
            : [];
        // ReactionOptions is a plain property replaced as a whole list, so the change has to be
        // raised by hand.
        OnPropertyChanged(nameof(ReactionOptions));
        HasReactions = Reactions.Count > 0;
    }

    /// What the other side read. IsReadByVisitor is sticky: <see cref="StoredReadByVisitor"/> comes with the
    /// loaded message, and a live read fact is passed in on top of it.
    internal void ApplyRead(bool liveRead)
    {
        // Only my own agent messages that the server has confirmed can show as read; a pending or
        // failed copy stays unread whatever the stored or live fact says. Because the stored flag
        // is always included, a false live value never clears a read that came with the load.
        IsReadByVisitor = Kind == MessageKind.OwnAgent && DeliveryState == MessageDeliveryState.Sent
                          && (StoredReadByVisitor || liveRead);
    }

    private void Toggle(string key) => ReactionToggle?.Invoke(this, key);

}
