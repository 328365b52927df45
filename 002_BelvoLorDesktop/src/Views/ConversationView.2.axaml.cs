using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.VisualTree;
using BelvoLor.Desktop.Attachments;
using BelvoLor.Desktop.Clipboard;
using BelvoLor.Desktop.Contacts;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.History;
using BelvoLor.Desktop.Alerting;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Preview;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// Every message uses one shared tree, with all seven row variants built up front. Each
    /// variant's IsVisible is bound to a MessageViewModel flag, so a recycled container just
    /// switches which variant shows instead of rebuilding controls.
    /// </summary>
    internal static readonly FuncDataTemplate<MessageViewModel> MessageTemplate =
        new((_, _) => BuildMessageItem());

    /// <summary>
    /// Children are added in visual order: the day divider sits above whichever variant is visible.
    /// The "last" class mirrors IsLast so styles can space out the final message of a run.
    /// </summary>
    private static Control BuildMessageItem()
    {
        var item = new StackPanel();
        item.Classes.Add("message");
        item.BindClass("last", new Binding("IsLast"), null);
        item.Children.Add(BuildDayDivider());
        item.Children.Add(BuildIncomingMessage());
        item.Children.Add(BuildOwnTextMessage());
        item.Children.Add(BuildOwnAttachmentMessage());
        item.Children.Add(BuildSystemEvent());
        item.Children.Add(BuildHandoffCard());
        item.Children.Add(BuildNote());
        return item;
    }

    private static Control BuildDayDivider()
    {
        // The chip sits in the Auto centre column, and the two star columns split the remaining
        // width for the lines on either side.
        var chip = new Border { Margin = new Thickness(12, 0), Child = BoundText("DayLabel", "caption") };
        chip.Classes.Add("dayChip");
        Grid.SetColumn(chip, 1);

        var divider = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 12) };
        divider.Children.Add(DividerLine(0));
        divider.Children.Add(chip);
        divider.Children.Add(DividerLine(2));
        return VisibleWhen(divider, "ShowDayDivider");
    }

    private static Border DividerLine(int column)
    {
        var line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line, column);
        BindResource(line, Border.BackgroundProperty, "DividerBrush");
        return line;
    }

    private static Control BuildIncomingMessage()
    {
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        avatar.Classes.Add("avatar");
        VisibleWhen(avatar, "ShowAvatar");
        // Both the avatar fill and the sender name colour come from SenderName through the same
        // converter, so a given sender keeps one colour in both places.
        avatar.Bind(Border.BackgroundProperty, new Binding("SenderName") { Converter = AppConverters.AvatarBrush });
        var initials = BoundText("Initials");
        initials.FontSize = 12;
        avatar.Child = initials;

        var senderName = VisibleWhen(BoundText("SenderName", "senderName"), "ShowSenderName");
        senderName.Bind(TextBlock.ForegroundProperty, new Binding("SenderName") { Converter = AppConverters.AvatarBrush });

        var time = BoundText("TimeText", "meta");
        time.HorizontalAlignment = HorizontalAlignment.Right;

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(VisibleWhen(new FileCard(), "HasAttachment"));
        // Text and attachment are shown by opposite bindings on HasAttachment, so an incoming
        // message shows exactly one of them.
        content.Children.Add(VisibleWhen(BoundSelectableText("DisplayText"), "!HasAttachment"));
        content.Children.Add(BuildTranslationInfo());
        content.Children.Add(VisibleWhen(FixedText(L.TranslationFailed, "meta"), "TranslationFailed"));
        content.Children.Add(time);

        var bubble = Bubble(own: false);
        bubble.Child = content;

        var body = new StackPanel();
        body.Classes.Add("messageBody");
        Grid.SetColumn(body, 1);
        body.Children.Add(senderName);
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());

        // The 40 px column holds the 32 px avatar plus its gap. The column stays reserved even
        // when ShowAvatar hides the avatar, so consecutive bubbles still line up.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*") };
        row.Children.Add(avatar);
        row.Children.Add(body);
        return VisibleWhen(row, "IsIncoming");
    }

    private static Control BuildTranslationInfo()
    {
        var language = BoundText("TranslationLabel", "meta");
        language.VerticalAlignment = VerticalAlignment.Center;

        var toggle = LinkButton();
        toggle.Padding = new Thickness(0);
        toggle.Bind(ContentControl.ContentProperty, new Binding("TranslationToggleLabel"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("TranslationToggleLabel"));
        BindConversationCommand(toggle, "ToggleTranslationCommand");

        var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        info.Children.Add(Icon("SemiIconLanguage", "meta"));
        info.Children.Add(language);
        info.Children.Add(toggle);
        return VisibleWhen(info, "IsTranslated");
    }

    private static Control BuildOwnTextMessage()
    {
        var failedTranslation = FixedText(L.VisitorTranslationFailed, "meta", "failed");
        failedTranslation.TextWrapping = TextWrapping.Wrap;

        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        status.Children.Add(BoundText("TimeText", "meta"));
        status.Children.Add(VisibleWhen(Icon("SemiIconClock", "meta"), "IsPending"));
        status.Children.Add(VisibleWhen(Icon("SemiIconTick", "meta"), "IsDelivered"));
        status.Children.Add(VisibleWhen(FixedText(L.ReadByVisitor, "meta"), "IsRead"));
        status.Children.Add(VisibleWhen(FixedText(L.NotSent, "meta", "failed"), "IsFailed"));

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(BoundSelectableText("Text"));
        content.Children.Add(VisibleWhen(failedTranslation, "VisitorTranslationFailed"));
        content.Children.Add(status);

        var bubble = Bubble(own: true);
        bubble.Child = content;

        var retry = RetryButton();
        retry.HorizontalAlignment = HorizontalAlignment.Right;

        var body = OwnBody();
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());
        body.Children.Add(retry);
        return VisibleWhen(body, "IsOwnText");
    }

    private static Control BuildOwnAttachmentMessage()
    {
        var time = BoundText("TimeText", "meta");
        time.HorizontalAlignment = HorizontalAlignment.Right;

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new FileCard());
        content.Children.Add(time);

        var bubble = Bubble(own: true);
        bubble.Child = content;

        var body = OwnBody();
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());
        return VisibleWhen(body, "IsOwnAttachment");
    }

    private static Control BuildSystemEvent()
    {
        var text = BoundText("Text", "caption");
        text.TextWrapping = TextWrapping.Wrap;

        var systemEvent = new StackPanel
        {
            Margin = new Thickness(0, 6),
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        systemEvent.Children.Add(text);
        systemEvent.Children.Add(BoundText("TimeText", "caption"));
        return VisibleWhen(systemEvent, "IsSystemEvent");
    }

    private static Control BuildHandoffCard()
    {
        var flag = Icon("SemiIconFlag");
        flag.Width = 12;
        flag.Height = 12;

        var time = BoundText("TimeText", "caption");
        time.VerticalAlignment = VerticalAlignment.Center;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(flag);
        header.Children.Add(FixedText(L.HandoffReasonTitle, "cardTitle"));
        header.Children.Add(time);

        var reason = BoundSelectableText("Text");
        reason.FontWeight = FontWeight.SemiBold;

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        content.Children.Add(reason);
        content.Children.Add(VisibleWhen(BoundSelectableText("HandoffDetail"), "HasHandoffDetail"));

        var card = new Border { Child = content };
        card.Classes.Add("handoffCard");
        return VisibleWhen(card, "IsHandoff");
    }

    private static Control BuildNote()
    {
        var lockIcon = Icon("SemiIconLock");
        lockIcon.Width = 12;
        lockIcon.Height = 12;
        lockIcon.VerticalAlignment = VerticalAlignment.Center;

        var badge = FixedText(L.NoteBadge, "noteBadge");
        badge.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(badge, 1);

        var deleteIcon = Icon("SemiIconDelete");
        deleteIcon.Width = 12;
        deleteIcon.Height = 12;

        var delete = new Button { Padding = new Thickness(4), Content = deleteIcon };
        Grid.SetColumn(delete, 2);
        BindResource(delete, StyledElement.ThemeProperty, "SubtleButton");
        VisibleWhen(delete, "CanDelete");
        ToolTip.SetTip(delete, L.DeleteNote);
        AutomationProperties.SetName(delete, L.DeleteNote);
        BindConversationCommand(delete, "DeleteNoteCommand");

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Children.Add(lockIcon);
        header.Children.Add(badge);
        header.Children.Add(delete);

        var retry = RetryButton();
        retry.Padding = new Thickness(0);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        meta.Children.Add(BoundText("SenderName", "noteMeta"));
        meta.Children.Add(BoundText("TimeText", "noteMeta"));
        meta.Children.Add(VisibleWhen(Icon("SemiIconClock", "noteMeta"), "IsPending"));
        meta.Children.Add(VisibleWhen(FixedText(L.NotSent, "noteMeta", "failed"), "IsFailed"));
        meta.Children.Add(retry);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        content.Children.Add(BoundSelectableText("Text"));
        content.Children.Add(meta);

        var note = new Border { Child = content };
        note.Classes.Add("note");
        return VisibleWhen(note, "IsNote");
    }

    private static StackPanel OwnBody()
    {
        var body = new StackPanel();
        body.Classes.Add("messageBody");
        body.Classes.Add("own");
        return body;
    }

    private static Border Bubble(bool own)
    {
        var bubble = new Border();
        bubble.Classes.Add("bubble");
        if (own)
            bubble.Classes.Add("own");
        else
            bubble.BindClass("bot", new Binding("IsBot"), null);
        // The first and last classes let styles shape the corners of grouped consecutive bubbles.
        bubble.BindClass("first", new Binding("IsFirst"), null);
        bubble.BindClass("last", new Binding("IsLast"), null);
        return bubble;
    }

    private static Button LinkButton()
    {
        var button = new Button();
        button.Classes.Add("link");
        BindResource(button, StyledElement.ThemeProperty, "LinkButton");
        return button;
    }

    private static Button RetryButton()
    {
        var retry = LinkButton();
        // The retry button appears only for failed sends and reuses the link look.
        VisibleWhen(retry, "IsFailed");
        retry.Content = L.RetrySend;
        BindConversationCommand(retry, "RetrySendCommand");
        return retry;
    }

    private static void BindConversationCommand(Button button, string command)
    {
        // The command lives on the ConversationViewModel, not on the message, so the binding
        // climbs to the enclosing ItemsControl and reads its DataContext. This only resolves once
        // the item is attached inside an ItemsControl.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding passes the item's own DataContext, the MessageViewModel, as the
        // parameter. That tells the shared command which message it acts on.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

    private static PathIcon Icon(string resourceKey, string? cssClass = null)
    {
        var icon = new PathIcon();
        if (cssClass is not null) icon.Classes.Add(cssClass);
        BindResource(icon, PathIcon.DataProperty, resourceKey);
        return icon;
    }

    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock FixedText(string text, params string[] classes)
    {
        var block = new TextBlock();
        block.Classes.AddRange(classes);
        block.Text = text;
        return block;
    }

    private static SelectableTextBlock BoundSelectableText(string path)
    {
        var text = new SelectableTextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static T VisibleWhen<T>(T control, string path) where T : Control
    {
        control.Bind(Visual.IsVisibleProperty, new Binding(path));
        return control;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey) =>
        control.Bind(property, control.GetResourceObservable(resourceKey));

    private void ScrollToMessage(string messageId)
    {
        // ContainerFromItem is given a freshly built MessageViewModel that carries only the id. A
        // container is found only if the items source matches it against that instance; when none
        // matches, the method returns without scrolling.
        var item = this.FindControl<ItemsControl>("Items")
            ?.ContainerFromItem(new MessageViewModel(messageId, string.Empty, string.Empty, DateTime.MinValue, MessageKind.UserMessage, false, false));
        if (item is null) return;
        var scroller = item.FindAncestorOfType<ScrollViewer>();
        if (scroller is null) return;
        try
        {
            var pos = item.TranslatePoint(new Point(0, 0), scroller);
            if (pos is null) return;
            // This brings the item's top to 16 px below the viewport's top edge. For example, an
            // offset of 300 and an item 120 px below the viewport top give 300 + 120 - 16 = 404.
            // Max keeps the offset from going negative near the start of the list.
            scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, scroller.Offset.Y + pos.Value.Y - 16));
        }
        catch (Exception ex)
        {
            // A failed scroll is only logged, so a layout problem during the jump never reaches
            // the user.
            Debug.WriteLine($"[scroll] scroll-to-message failed: {ex.Message}");
        }
    }

    private void ReplyReference_OnTapped(object? sender, TappedEventArgs e)
    {
        // Handlers from here on cast DataContext to ConversationViewModel without a check, so the
        // view must only be hosted with that DataContext. An item whose DataContext is not a
        // MessageViewModel is ignored.
        if (sender is Control { DataContext: MessageViewModel message })
            ((ConversationViewModel)DataContext!).JumpToMessage(message.ReplyToMessageId);
    }

    private void ReplyButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: MessageViewModel message })
            ((ConversationViewModel)DataContext!).StartReply(message);
    }

    private void ForwardButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: MessageViewModel message })
            ((ConversationViewModel)DataContext!).RequestForward(message);
    }

    private void TextLinePortal_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // All conditions must hold: a left press with Shift held, on a SelectableTextBlock whose
        // parent carries a message with non-blank text, inside a TopLevel. If any fails, the event
        // is left unhandled so normal text selection still works.
        if (sender is not SelectableTextBlock
            || e.GetCurrentPoint((Control)sender).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed
            || !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || sender is not Control { Parent.DataContext: MessageViewModel message }
            || string.IsNullOrWhiteSpace(message.Text)
            || (SelectableTextBlock)sender is not { } textBlock
            || TopLevel.GetTopLevel(textBlock) is not { StorageProvider: var provider })
            return;

        // The event is marked handled before the open call so the press does not also start a
        // selection. The returned task is discarded, so failures from it are not observed here.
        e.Handled = true;
        _ = provider.OpenFileDownloadsAsync();
    }

    private void ReactionRow_OnReact(object? sender, ReactionActionEventArgs e)
    {
        var vm = (ConversationViewModel)DataContext!;
        // E.Add picks the operation, and the same event serves both adding and removing a
        // reaction.
        if (e.Add) vm.AddReaction(e.MessageId, e.Emoji);
        else vm.RemoveReaction(e.MessageId, e.Emoji);
    }

    private async void ForwardMarkdownDownload_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Files are saved from the clicked item's message, not from any selection. Nothing is
        // saved when no TopLevel exists, for example before the view is attached.
        if (topLevel is null || sender is not Control { DataContext: MessageViewModel message }) return;
        await topLevel.StorageProvider.SaveTextFileAsync(
            HistoryExporter.SuggestFileNameForForward(string.IsNullOrWhiteSpace(message.Text) ? "message" : message.Text),
            "Markdown",
            "md",
            writer => HistoryExporter.WriteForwardMarkdownAsync(writer, message.Text, message.Attachments));
    }

    private async void IntroCardViewOnIntroSaveAsContactRequested(object? sender, EventArgs e)
    {
        if (DataContext is not ConversationViewModel conversation) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        // An export failure is shown to the user through AppAlert. This is an async void handler,
        // so an uncaught exception here would not reach any caller.
        try { await new ContactFileService(topLevel).ExportAsync(conversation); }
        catch (Exception ex) { AppAlert.ShowError(ex); }
    }

    private void CopyMessage_OnClick(object? sender, RoutedEventArgs e)
    {
        // Empty text is skipped so the clipboard keeps its previous contents, for example for an
        // attachment-only message.
        if (sender is not Control { DataContext: MessageViewModel message } || string.IsNullOrEmpty(message.Text))
            return;
        ClipboardController.SetText(this, message.Text);
    }

    private async void DownloadMarkdownMessage_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || sender is not Control { DataContext: MessageViewModel message }) return;
        await topLevel.StorageProvider.SaveTextFileAsync(
            HistoryExporter.SuggestFileNameForForward(string.IsNullOrWhiteSpace(message.Text) ? "message" : message.Text),
            "Markdown",
            "md",
            writer => HistoryExporter.WriteForwardMarkdownAsync(writer, message.Text, message.Attachments));
    }

    private void ForwardButton_OnToggled(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ConversationViewModel c || sender is not ToggleButton { DataContext: MessageViewModel m })
            return;
        // IsChecked is a nullable bool, so true.Equals treats both null and false as unstaging.
        if (true.Equals(((ToggleButton)sender).IsChecked)) c.StageForForward(m);
        else c.UnstageForForward(m);
    }

    private void CloseForward_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConversationViewModel c) c.CancelForward();
    }
}
