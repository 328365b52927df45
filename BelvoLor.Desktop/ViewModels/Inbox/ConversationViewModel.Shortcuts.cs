/*
 * Keyboard shortcuts run the same commands as the buttons, only when their `CanExecute` allows,
 * and focus the composer for reply and note. Closing by shortcut shows an undo banner for
 * `ClosedUndoDuration`, measured on the context's clock; a new close, Hide or Undo cancels the
 * pending timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel
{

    /// <summary>
    /// The composer is focused even when reply mode cannot be set.
    /// </summary>
    public void StartReply()
    {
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

    /// <summary>
    /// Returns a completed task when assigning is not allowed, so callers can always await it.
    /// </summary>
    public Task AssignToMeByShortcutAsync()
        => AssignToMeCommand.CanExecute(null)
            ? AssignToMeCommand.ExecuteAsync(null)
            : Task.CompletedTask;


    [RelayCommand]
    private async Task UndoCloseAsync()
    {
        // The banner is hidden and its timer cancelled before reopening, so it cannot stay visible
        // during or after the reopen.
        HideClosedUndo();
        if (ReopenCommand.CanExecute(null))
        {
            await ReopenCommand.ExecuteAsync(null);
        }
    }


    [ObservableProperty]
    public partial bool ShowClosedUndo { get; private set; }

    /// <summary>
    /// Closes the conversation and shows the undo banner only if the conversation is actually
    /// closed afterwards.
    /// </summary>
    public async Task CloseByShortcutAsync()
    {
        if (!CloseCommand.CanExecute(null))
        {
            return;
        }
        await CloseCommand.ExecuteAsync(null);
        if (!IsClosed)
        {
            return;
        }
        // Cancels a banner timer from an earlier close so it cannot hide the new banner early.
        _closedUndo?.Cancel();
        _closedUndo = new CancellationTokenSource();
        var token = _closedUndo.Token;
        ShowClosedUndo = true;
        try
        {
            // A cancelled delay leaves the banner to whoever cancelled it, which either hid it or
            // started a new timer.
            await Task.Delay(ClosedUndoDuration, _context.Time, token);
            ShowClosedUndo = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private void HideClosedUndo()
    {
        _closedUndo?.Cancel();
        ShowClosedUndo = false;
    }
}
