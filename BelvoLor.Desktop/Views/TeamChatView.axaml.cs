/*
 * Keeps the team chat view wired to its current view-model and selected channel, moving event
 * handlers whenever either changes so only the selected channel can request composer focus. A
 * selection change also closes both new-conversation flyouts, the empty-state button either opens
 * the people picker or runs the view-model's empty action, and Escape cancels an edit.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelvoLor.Desktop.ViewModels.TeamChat;
using System;
using System.ComponentModel;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    private TeamChatViewModel? _viewModel;
    private TeamChannelViewModel? _channel;

    public TeamChatView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel = DataContext as TeamChatViewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += OnViewModelChanged;
        // Runs even when the new context isn't a TeamChatViewModel, so passing null still detaches
        // the old channel.
        WatchChannel(_viewModel?.Selected);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TeamChatViewModel.Selected))
            return;
        NewDirectButton.Flyout?.Hide();
        NewGroupButton.Flyout?.Hide();
        WatchChannel(_viewModel?.Selected);
    }

    private void OnEmptyActionClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
            return;
        if (_viewModel.EmptyOpensPeoplePicker)
        {
            NewDirectButton.Command?.Execute(null);
            NewDirectButton.Flyout?.ShowAt(NewDirectButton);
        }
        else
        {
            _viewModel.EmptyActionCommand.Execute(null);
        }
    }

    /// <summary>
    /// Detaching before attaching means re-watching the same channel leaves exactly one
    /// subscription.
    /// </summary>
    private void WatchChannel(TeamChannelViewModel? channel)
    {
        if (_channel is not null)
            _channel.ComposerFocusRequested -= OnComposerFocusRequested;
        _channel = channel;
        if (_channel is not null)
            _channel.ComposerFocusRequested += OnComposerFocusRequested;
    }

    private void OnComposerKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape leaves the edit, as the editing hint says.
        if (e.Key != Key.Escape || _channel is not { IsEditing: true } channel)
            return;
        channel.CancelEditCommand.Execute(null);
        e.Handled = true;
    }

    private void OnComposerFocusRequested(object? sender, EventArgs e)
    {
        // Posted to the UI thread, then the caret goes to the end so typing continues after the
        // existing text.
        Dispatcher.UIThread.Post(() =>
        {
            TeamComposer.Focus();
            TeamComposer.CaretIndex = TeamComposer.Text?.Length ?? 0;
        });
    }
}
