using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services.Diagnostics;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    private bool _refilePending;
    private ITeamChatViewModel? _wiredViewModel;
    private ListBox? _bubbleList;

    public TeamChatView()
    {
        InitializeComponent();
        _bubbleList = this.FindControl<ListBox>("BubbleList");
        if (_bubbleList != null)
        {
            // Snap to the bottom whenever new bubbles are appended.
            _bubbleList.GetObservable(ItemsControl.ItemsSourceProperty)
                .Subscribe(_ => UiDiagnostics.CaptureExceptions(UiTrace, ScrollToBottom, nameof(TeamChatView) + ".ItemsSource", nameof(ScrollToBottom)));
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view-model first so a replaced DataContext no longer raises
        // OnChatSwitched on this view.
        if (_wiredViewModel is not null)
            _wiredViewModel.ChatSwitched -= OnChatSwitched;
        _wiredViewModel = DataContext as ITeamChatViewModel;
        if (_wiredViewModel is not null)
        {
            _wiredViewModel.ChatSwitched += OnChatSwitched;
            // The reply preview is sized from the composer's measured height
            // (TeamChatViewModel.ComposerHeight → ReplyDraft.MaxLines). The composer is
            // not inside the bubbles list, so the measurement is hooked here, where the
            // freshly bound view-model arrives. Until the first measurement the VM keeps
            // its init-time fraction, so the preview still appears pretty conservatively.
            ComposerBar.SizeChanged += ComposerBar_SizeChanged;
            // Called once straight away with null arguments so the freshly bound view-model gets
            // the current composer height without waiting for a resize.
            ComposerBar_SizeChanged(null, null);
        }
    }

    private void ComposerBar_SizeChanged(object? sender, SizeChangedEventArgs? e)
    {
        // Only the concrete TeamChatViewModel takes the height. Other ITeamChatViewModel
        // implementations are skipped.
        if (_wiredViewModel is TeamChatViewModel vm)
            vm.ComposerHeight = ComposerBar.Bounds.Height;
    }

    /// <summary>
    /// After <see cref="ClientForm.GuardedRunAsync"/> recreates the <c>TeamChatViewModel</c>
    /// with an empty reply preview, replay the live items into the new
    /// <c>ChatWindow</c>. No-op when nothing is loaded — idle posts arrive only via
    /// fresh polls, the live-first rule the view-model relies on.
    /// </summary>
    private void OnChatSwitched(object? sender, EventArgs e)
    {
        if (sender is ITeamChatViewModel { HasLoadedHistory: true } vm)
        {
            _refilePending = true;
            IngestLastToken(vm);
        }
    }

    private void OnLastPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TeamChatViewModel.Last) || sender is not ITeamChatViewModel vm)
            return;
        IngestLastToken(vm);
    }

    /// <summary>
    /// Runs both from the Last property change and from a chat switch. The snapshot's items are
    /// ingested only when it is not busy and holds at least one item, so a busy or empty snapshot
    /// adds nothing to ChatWindow.
    /// </summary>
    private void IngestLastToken(ITeamChatViewModel vm)
    {
        var snapshot = vm.Last;
        if (snapshot is { IsBusy: false, NewItems.Count: > 0 })
            vm.ChatWindow.Ingest(snapshot.NewItems);
        // A pending refile is cleared only once a reply is showing. Until then the flag stays set,
        // and the composer watermark is not touched while a reply is down.
        if (_refilePending && vm.ReplyDraft.HasReply)
            _refilePending = false;
        // `ReplyDraft.Reset()` flips `IsEmpty`, which restores
        // `ComposerPlaceholder` to the base `TypeMessage`. Only follow through
        // while the reply is still down — a typed reply that outlives this
        // token must keep its quoted-head placeholder.
        else if (!vm.ReplyDraft.HasReply)
            ComposerBox.Watermark = vm.ComposerPlaceholder;
    }

    private void ScrollToBottom()
    {
        // Returns when the source is not an IList or holds no items, so an empty list never
        // indexes position -1.
        if (_bubbleList?.ItemsSource is not System.Collections.IList items || items.Count == 0)
            return;
        _bubbleList.ScrollIntoView(items[items.Count - 1]);
    }

    private void Quote_Click(object? sender, RoutedEventArgs e)
    {
        UiDiagnostics.CaptureExceptions(UiTrace, () =>
        {
            if (DataContext is not ITeamChatViewModel vm || sender is not Control control)
                return;

            // A string Tag marks a note quote and takes priority. The bubble DataContext is
            // checked only when there is no Tag.
            if (control.Tag is string noteText)
            {
                UiTrace.CommandExecuted(nameof(Quote_Click), "quote note", vm);
                vm.ReplyDraft.SetReply(noteText, L.EmojiNote);
                FocusComposer();
                ScrollToBottom();
                return;
            }

            if (control.DataContext is MessageBubbleViewModel bubble)
            {
                UiTrace.CommandExecuted(nameof(Quote_Click), "quote bubble", vm, bubble);
                // Your own bubbles are quoted under your own nick, and all others under the
                // sender's nick.
                vm.ReplyDraft.SetReply(bubble, bubble.IsMine ? vm.MyNick : bubble.SenderNick);
                FocusComposer();
                ScrollToBottom();
            }
        }, nameof(TeamChatView) + ".Quote_Click", nameof(Quote_Click));
    }

    private void FocusComposer()
    {
        // Posted at ApplicationIdle so focus is requested after pending layout and input work. A
        // focus call made during the click can be lost.
        Dispatcher.UIThread.Post(() => _ = ComposerBox.Focus(),
            DispatcherPriority.ApplicationIdle);
    }

    internal void FocusComposerSoon()
    {
        UiDiagnostics.CaptureExceptions(UiTrace, FocusComposer, nameof(TeamChatView) + ".Model", nameof(FocusComposer));
    }

    private void DiagScroll_Click(object? sender, RoutedEventArgs e)
    {
        UiDiagnostics.CaptureExceptions(UiTrace, () =>
        {
            if (UiTrace.Enabled)
            {
                UiTrace.LogPath();
            }
            // Returns only after the trace path has been logged, so the path is logged even when
            // the list is absent.
            if (_bubbleList is null) return;

            // Deferred to Background priority so the scroll state is read after pending layout has
            // run.
            Dispatcher.UIThread.Post(() =>
            {
                UiDiagnostics.CaptureExceptions(UiTrace, () =>
                    UiTrace.ScrollState(_bubbleList, true), nameof(TeamChatView) + ".DiagScroll", nameof(UiTrace.ScrollState));
            }, DispatcherPriority.Background);
        }, nameof(TeamChatView) + ".DiagScroll", nameof(DiagScroll_Click));
    }
}
