/*
 * Handles the conversation view's code-side events: it loads the layout, catches Enter on the
 * entry box and the email invite link, and follows the message list's containers and the scroller.
 * While a message container holding a bubble is prepared, the bubble's Tag gets a
 * MessageConnectionInfo. When the container is cleared, that Tag is removed, so GetConnectionInfo
 * finds it only on live containers. Scroll changes tell the ConversationViewModel whether the list
 * is at or near its end. A data context change resets the scroll when the new conversation shows
 * no messages.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// Slack in pixels: the list still counts as scrolled to the bottom while it is within this
    /// distance of the end.
    /// </summary>
    private const double BottomThreshold = 24.0;

    public ConversationView()
    {
        AvaloniaXamlLoader.Load(this);
        DataContextChanged += OnDataContextChanged;
        // Tunnel routing with handledEventsToo lets this handler see Enter before the text box
        // acts on it, even if another handler has already marked the event handled.
        EntryBox.AddHandler(
            InputElement.KeyDownEvent,
            OnEntryKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        EmailInviteLink.AddHandler(
            InputElement.KeyDownEvent,
            OnEmailInviteKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        EmailInviteLink.LostFocus += OnEmailInviteLostFocus;
        MessageList.ContainerPrepared += OnMessageContainerPrepared;
        MessageList.ContainerClearing += OnMessageContainerClearing;
    }

    protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The scroll handler is attached on load and removed on unload, so an unloaded view stops
        // reporting its scroll position to the view model.
        if (Scroller is not null)
        {
            Scroller.ScrollChanged += OnScrollChanged;
        }
    }

    protected override void OnUnloaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        if (Scroller is not null)
        {
            Scroller.ScrollChanged -= OnScrollChanged;
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching first means the container handlers are never attached twice; the constructor
        // has already attached them once.
        DetachMessageListHandlers();
        AttachMessageListHandlers();

        // If the list already has no items, the scroll is reset at once. Otherwise the check is
        // repeated at Background priority, after higher-priority pending work, since the new
        // conversation's items may change by then. A null MessageList skips this branch and is
        // reset in the posted check.
        if (MessageList is not null && MessageList.ItemCount <= 0)
        {
            ResetScroll();
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (MessageList is null || MessageList.ItemCount <= 0)
            {
                ResetScroll();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void AttachMessageListHandlers()
    {
        if (MessageList is null)
        {
            return;
        }

        MessageList.ContainerPrepared += OnMessageContainerPrepared;
        MessageList.ContainerClearing += OnMessageContainerClearing;
    }

    private void DetachMessageListHandlers()
    {
        if (MessageList is null)
        {
            return;
        }

        MessageList.ContainerPrepared -= OnMessageContainerPrepared;
        MessageList.ContainerClearing -= OnMessageContainerClearing;
    }

    private static void OnMessageContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // Only a container whose child is a Border is searched for a bubble; other containers are
        // left untouched.
        if (e.Container is ContentPresenter cp && cp.Child is Border deliveryWrapper)
        {
            var bubble = FindBubbleRecursive(deliveryWrapper);
            if (bubble is not null)
            {
                bubble.Tag = CreateConnectionInfo(cp, bubble);
            }
        }
    }

    private static void OnMessageContainerClearing(object? sender, ContainerClearingEventArgs e)
    {
        if (e.Container is ContentPresenter cp && cp.Child is Border deliveryWrapper)
        {
            var bubble = FindBubbleRecursive(deliveryWrapper);
            // The Tag is cleared only when it holds connection info, so any other value stored in
            // the Tag survives.
            if (bubble is not null && bubble.Tag is MessageConnectionInfo)
            {
                bubble.Tag = null;
            }
        }
    }

    private static MessageConnectionInfo? GetConnectionInfo(Border? bubble)
    {
        return bubble?.Tag as MessageConnectionInfo;
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is Desktop.ViewModels.Inbox.ConversationViewModel vm)
        {
            // Example: offset 500 plus viewport 400 is 900. With extent 920, the limit is 896, so
            // 900 >= 896 and the list counts as at the bottom. With extent 930, the limit is 906,
            // and 900 < 906, so it does not.
            var isVisible = Scroller.Offset.Y + Scroller.Viewport.Height >= Scroller.Extent.Height - BottomThreshold;
            vm.SetMessageListScrolledToBottom(isVisible);
        }
    }

    private void OnEntryKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not Desktop.ViewModels.Inbox.ConversationViewModel vm)
        {
            return;
        }

        // Enter is taken over only when the default transport is email; for any other transport
        // the key goes on to the box's own handling.
        if (vm.DefaultTransport is not Client.Transport.TransportMode.Email)
        {
            return;
        }

        // Shift+Enter is left alone so it can break the line. Plain Enter is marked handled and
        // starts the send without awaiting it.
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            e.Handled = true;

            var pendingTask = vm.SendAsync();
            _ = pendingTask;
            return;
        }
    }

    private void OnEmailInviteKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter or Return on the invite link toggles the invite. Marking the event handled keeps
        // it from later handlers that skip handled events.
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            e.Handled = true;
            (DataContext as Desktop.ViewModels.Inbox.ConversationViewModel)?.ToggleEmailInvite();
        }
    }

    private void OnEmailInviteLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // If focus has moved into the link or its preview list, the invite stays as it is; only
        // leaving both toggles it.
        if (IsInviteChildFocused())
        {
            return;
        }

        (DataContext as Desktop.ViewModels.Inbox.ConversationViewModel)?.ToggleEmailInvite();
    }

    private bool IsInviteChildFocused()
    {
        var focus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focus is null)
        {
            return false;
        }

        // A focused element that is not a Control fails both checks and counts as outside the
        // invite.
        return IsDescendantOf(focus as Avalonia.Controls.Control, EmailInviteLink)
            || IsDescendantOf(focus as Avalonia.Controls.Control, EmailInvitePreviewList);
    }

    private static bool IsDescendantOf(Avalonia.Controls.Control? node, Avalonia.Controls.Control? ancestor)
    {
        if (node is null || ancestor is null)
        {
            return false;
        }

        // The walk starts at the node itself, so a node counts as its own descendant. It then
        // follows Parent, the logical parent, up to the root.
        var current = node;
        while (current is not null)
        {
            if (current == ancestor)
            {
                return true;
            }

            current = current.Parent as Avalonia.Controls.Control;
        }

        return false;
    }
}
