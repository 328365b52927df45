/*
 * Handles message-level actions raised from the conversation's templates: reply, forward staging,
 * copy, reactions, Markdown downloads, saving the intro card as a contact, and jumping to a
 * replied-to message. Most handlers read the MessageViewModel from the sender's DataContext and
 * pass it to the ConversationViewModel held in the view's own DataContext. File saving goes
 * through the StorageProvider of the view's TopLevel.
 */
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
    private EmojiPickerWindow? _emojiPickerPopup;

    private void ScrollToMessage(string messageId)
    {
        // The lookup passes a MessageViewModel built from the id, with empty text and
        // DateTime.MinValue. A null container, scroller or translated point ends the method
        // without scrolling.
        var item = this.FindControl<ItemsControl>("Items")
            ?.ContainerFromItem(new MessageViewModel(messageId, string.Empty, string.Empty, DateTime.MinValue, MessageKind.UserMessage, false, false));
        if (item is null) return;
        var scroller = item.FindAncestorOfType<ScrollViewer>();
        if (scroller is null) return;
        try
        {
            var pos = item.TranslatePoint(new Point(0, 0), scroller);
            if (pos is null) return;
            // The item's top, translated into scroller coordinates, is added to the current offset
            // less a 16-pixel margin, then clamped at 0. Example: offset 300 with the item at 120
            // gives 404; the item at -400 gives -116, clamped to 0.
            scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, scroller.Offset.Y + pos.Value.Y - 16));
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[scroll] scroll-to-message failed: {ex.Message}");
        }
    }

    private void ReplyReference_OnTapped(object? sender, TappedEventArgs e)
    {
        // The message comes from the tapped control's DataContext. A sender bound to anything
        // other than a MessageViewModel is ignored.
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
        // Only a Shift+left-press qualifies, and only on a SelectableTextBlock whose parent is
        // bound to a message with non-blank text. Every other press falls through unhandled.
        if (sender is not SelectableTextBlock
            || e.GetCurrentPoint((Control)sender).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed
            || !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || sender is not Control { Parent.DataContext: MessageViewModel message }
            || string.IsNullOrWhiteSpace(message.Text)
            || (SelectableTextBlock)sender is not { } textBlock
            || TopLevel.GetTopLevel(textBlock) is not { StorageProvider: var provider })
            return;

        e.Handled = true;
        _ = provider.OpenFileDownloadsAsync();
    }

    private void ReactionRow_OnReact(object? sender, ReactionActionEventArgs e)
    {
        var vm = (ConversationViewModel)DataContext!;
        // e.Add decides whether the emoji is added to or removed from the message with the given
        // id.
        if (e.Add) vm.AddReaction(e.MessageId, e.Emoji);
        else vm.RemoveReaction(e.MessageId, e.Emoji);
    }

    private async void ForwardMarkdownDownload_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || sender is not Control { DataContext: MessageViewModel message }) return;
        // Blank text falls back to "message" as the seed for the suggested file name. The writer
        // callback writes the text and attachments as Markdown.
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
        // Export failures are shown as an error alert instead of escaping an async void handler,
        // where no caller could catch them.
        try { await new ContactFileService(topLevel).ExportAsync(conversation); }
        catch (Exception ex) { AppAlert.ShowError(ex); }
    }

    private void CopyMessage_OnClick(object? sender, RoutedEventArgs e)
    {
        // Null or empty text copies nothing, leaving the clipboard unchanged.
        if (sender is not Control { DataContext: MessageViewModel message } || string.IsNullOrEmpty(message.Text))
            return;
        ClipboardController.SetText(this, message.Text);
    }

    private async void DownloadMarkdownMessage_OnClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || sender is not Control { DataContext: MessageViewModel message }) return;
        // The save is the same as in the forward download: a name suggested from the text and a
        // Markdown writer over text and attachments.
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
        // IsChecked is a nullable bool. true.Equals treats both false and null as unchecked, so an
        // indeterminate toggle unstages the message.
        if (true.Equals(((ToggleButton)sender).IsChecked)) c.StageForForward(m);
        else c.UnstageForForward(m);
    }

    private void CloseForward_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConversationViewModel c) c.CancelForward();
    }
}
