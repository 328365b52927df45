/*
 * Code-behind that ties a conversation view to its view model and keeps layout and focus in step
 * with it. Width changes move the side pane between a docked column and a right-aligned overlay.
 * Header and command-bar size changes recompute the view model's compact-header flag. Each
 * DataContext change moves the event subscriptions to the new view model, whose events and
 * property changes become posted focus moves. Flyouts chosen from the More menu wait until that
 * menu closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BelvoLor.Desktop.ViewModels.Inbox;
using System.ComponentModel;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    private ConversationViewModel? _viewModel;
    /// <summary>
    /// Null until the first size change, so the first ApplySidePanelLayout call always applies a
    /// layout; after that, widths on the same side of the threshold skip the work.
    /// </summary>
    private bool? _narrow;
    /// <summary>
    /// Anchor whose attached flyout is waiting for the More menu to close; cleared once it is
    /// shown.
    /// </summary>
    private Control? _pendingMoreFlyout;

    public ConversationView()
    {
        InitializeComponent();
        SizeChanged += (_, e) => ApplySidePanelLayout(SidePanelLayout.IsNarrow(e.NewSize.Width));
        SidePane.AddHandler(KeyDownEvent, OnSidePaneKeyDown, RoutingStrategies.Bubble);
        HeaderBar.SizeChanged += (_, _) => UpdateHeaderCompact();
        CommandBar.SizeChanged += (_, _) => UpdateHeaderCompact();
        CloseButton.SizeChanged += (_, e) =>
        {
            // Zero widths are ignored, so the last real width survives while the button is hidden.
            if (e.NewSize.Width > 0) _closeButtonWidth = e.NewSize.Width;
        };
        if (MoreButton.Flyout is { } moreFlyout)
            moreFlyout.Closed += OnMoreMenuClosed;
        if (KnowledgeButton.Flyout is { } knowledgeFlyout)
            knowledgeFlyout.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                KnowledgeSearchBox.Focus(), Avalonia.Threading.DispatcherPriority.Background);
    }

    private double _closeButtonWidth = 110; // approximation for the X button if hidden at measure-time

    private void ApplySidePanelLayout(bool narrow)
    {
        if (_narrow == narrow)
            return;
        _narrow = narrow;
        // Narrow puts the pane in column 0, row 2, spanning one row, raised to ZIndex 10 and
        // tagged "overlay". Wide puts it in column 1, spanning rows 0–4.
        Grid.SetColumn(SidePane, narrow ? 0 : 1);
        Grid.SetRow(SidePane, narrow ? 2 : 0);
        Grid.SetRowSpan(SidePane, narrow ? 1 : 5);
        SidePane.HorizontalAlignment = narrow
            ? Avalonia.Layout.HorizontalAlignment.Right
            : Avalonia.Layout.HorizontalAlignment.Stretch;
        SidePane.ZIndex = narrow ? 10 : 0;
        SidePane.Classes.Set("overlay", narrow);
        // The tooltip and accessible name share one label: close in overlay mode, hide when
        // docked.
        var label = narrow ? L.SidePanelClose : L.SidePanelHide;
        ToolTip.SetTip(SidePanelCloseButton, label);
        Avalonia.Automation.AutomationProperties.SetName(SidePanelCloseButton, label);
    }

    private void OnSidePaneKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape acts only in overlay mode with a view model present. Focus then moves to the
        // toggle so it is not left on the closed pane, and the key is marked handled.
        if (_narrow != true || e.Key != Key.Escape || _viewModel is not { } vm)
            return;
        vm.CloseSidePanelCommand.Execute(null);
        SidePanelToggle.Focus();
        e.Handled = true;
    }

    private void UpdateHeaderCompact()
    {
        if (_viewModel is not { } vm || HeaderBar.Bounds.Width <= 0)
            return;
        // A hidden CloseButton's width plus one spacing gap is added back, so the bar is sized as
        // if the button were shown. For example, a desired width of 400 with spacing 8 gives 400 +
        // 110 + 8 = 518 at the default width.
        var requiredBarWidth = CommandBar.DesiredSize.Width + (CloseButton.IsVisible ? 0 : _closeButtonWidth + CommandBar.Spacing);
        vm.IsHeaderCompact = SidePanelLayout.CloseInMenu(HeaderBar.Bounds.Width, requiredBarWidth);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // The old view model is detached first so it stops calling into this view.
        if (_viewModel is not null)
        {
            _viewModel.ComposerFocusRequested -= OnComposerFocusRequested;
            _viewModel.TransferPicked -= OnTransferPicked;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as ConversationViewModel;
        if (_viewModel is not null)
        {
            _viewModel.ComposerFocusRequested += OnComposerFocusRequested;
            _viewModel.TransferPicked += OnTransferPicked;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Posted at Background priority so the header is measured after layout for the new
            // context.
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateHeaderCompact, Avalonia.Threading.DispatcherPriority.Background);
        }

        base.OnDataContextChanged(e);
    }

    private void OnTransferPicked(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_viewModel?.ShowTransferNote == true)
                TransferNoteBox.Focus();
        }, Avalonia.Threading.DispatcherPriority.Background);

    private void OnTeamShareMenuClick(object? sender, RoutedEventArgs e)
    {
        // The command runs only when it can execute, but the team-share flyout is shown either
        // way.
        if (_viewModel?.OpenTeamShareCommand is { } command && command.CanExecute(null))
            command.Execute(null);
        ShowAtMoreButton(TeamShareAnchor);
    }

    // If the More menu is still open, defer showing the anchor's flyout until it has closed.
    private void ShowAtMoreButton(Control anchor)
    {
        if (MoreButton.Flyout is { IsOpen: true })
        {
            _pendingMoreFlyout = anchor;
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(anchor),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnMoreMenuClosed(object? sender, EventArgs e)
    {
        // A close with nothing pending does nothing.
        if (_pendingMoreFlyout is not { } anchor)
            return;
        _pendingMoreFlyout = null;
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(anchor),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Focus moves to the finish button only when dictation starts, not when it stops.
        if (e.PropertyName == nameof(ConversationViewModel.IsDictating) && _viewModel?.IsDictating == true)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => DictationFinishButton.Focus());
        if (e.PropertyName == nameof(ConversationViewModel.IsTransferDialogOpen) && _viewModel is { } vm)
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                (vm.IsTransferDialogOpen ? TransferSearchBox : (InputElement)TransferButton).Focus(),
                Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnComposerFocusRequested(object? sender, EventArgs e)
    {
        // Open flyouts are hidden first so the composer can take focus. The caret then goes to the
        // end of the text, or to 0 when the text is null.
        CannedButton.Flyout?.Hide();
        KnowledgeButton.Flyout?.Hide();
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ComposerBox.Focus();
            ComposerBox.CaretIndex = ComposerBox.Text?.Length ?? 0;
        });
    }
}
