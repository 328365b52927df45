using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel
{
    [ObservableProperty] public partial bool ShowClosedUndo { get; private set; }

    public void StartReply()
    {
        // The mode switch is skipped when it is not allowed, but focus is still requested.
        if (SetReplyModeCommand.CanExecute(null))
        {
            SetReplyModeCommand.Execute(null);
        }
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void StartNote()
    {
        if (SetNoteModeCommand.CanExecute(null))
        {
            SetNoteModeCommand.Execute(null);
        }
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public Task AssignToMeByShortcutAsync()
        => AssignToMeCommand.CanExecute(null)
            ? AssignToMeCommand.ExecuteAsync(null)
            : Task.CompletedTask;

    public async Task CloseByShortcutAsync()
    {
        if (!CloseCommand.CanExecute(null))
        {
            return;
        }
        await CloseCommand.ExecuteAsync(null);
        // Undo is offered only when the close left the conversation closed.
        if (!IsClosed)
        {
            return;
        }
        // A repeated close cancels the earlier timer so that it cannot hide the new banner early.
        _closedUndo?.Cancel();
        _closedUndo = new CancellationTokenSource();
        var token = _closedUndo.Token;
        ShowClosedUndo = true;
        try
        {
            await Task.Delay(ClosedUndoDuration, _context.Time, token);
            ShowClosedUndo = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private async Task UndoCloseAsync()
    {
        // Hidden first, so the banner disappears even when reopening is not allowed.
        HideClosedUndo();
        if (ReopenCommand.CanExecute(null))
        {
            await ReopenCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private void HideClosedUndo()
    {
        _closedUndo?.Cancel();
        ShowClosedUndo = false;
    }
}
