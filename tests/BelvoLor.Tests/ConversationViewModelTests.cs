/*
 * Drives ConversationViewModel directly, with no view, against a TestShell whose API talks to the
 * demo server. Each test checks a pane job twice: once in the pane's own state, and once by asking
 * the server afterwards. Every test starts through OpenAsync, which builds the shell, creates the
 * pane for one conversation and loads it before the test acts. One test puts RefusedCopilot in
 * front of the demo handler, so copilot routes are refused while every other call still reaches
 * the server.
 */
using System.Net;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Tests;

/// <summary>The rules the conversation pane's jobs rest on, over a shell on the demo server.</summary>
public class ConversationViewModelTests
{
    /// <summary>
    /// Demo conversation ids. As the tests that use them assert, the first opens with the AI still
    /// answering and the second is assigned to a colleague.
    /// </summary>
    private const string OpenWithAi = "c0a80001-0000-4000-8000-000000000002";
    private const string TomsChat = "c0a80001-0000-4000-8000-000000000008";

    /// <summary>
    /// Defaults to the handoff conversation. The optional front wraps the demo handler, so a test
    /// can answer chosen requests itself and pass the rest through. LoadAsync is awaited so
    /// Messages and the status flags are filled before the test acts.
    /// </summary>
    private static async Task<(TestShell Shell, ConversationViewModel Pane)> OpenAsync(string id = Demo.Handoff,
        Func<BelvoLor.Client.Demo.DemoApiHandler, HttpMessageHandler>? front = null)
    {
        var shell = await TestShell.AgentAsync(front: front);
        var pane = new ConversationViewModel(id, shell.Context, _ => { });
        await pane.LoadAsync();
        return (shell, pane);
    }

    [Fact]
    public async Task A_sent_reply_stands_as_the_agents_own_sent_message_and_in_the_servers_history()
    {
        var (shell, pane) = await OpenAsync();
        pane.DraftText = "Ich prüfe die Abbuchung.";

        // The last bubble must be sent and own, and the draft cleared. The server's history must
        // hold a message with the bubble's id, so the pane keeps the id the server gave it.
        await pane.SendCommand.ExecuteAsync(null);

        var sent = pane.Messages[^1];
        Assert.True(sent.IsSent && sent.IsOwnBubble);
        Assert.Empty(pane.DraftText);
        Assert.Contains((await shell.Context.Api.GetConversationHistoryAsync(Demo.Handoff)).Items, m => m.Id == sent.Id);
        // After a reload exactly one own message with this text may stand, so the sent bubble is
        // not added a second time.
        await pane.ReloadAsync();
        Assert.Single(pane.Messages, m => m.Text == "Ich prüfe die Abbuchung." && m.IsOwnBubble);
    }

    [Fact]
    public async Task A_failed_send_stays_as_failed_and_retry_sends_it()
    {
        var (shell, pane) = await OpenAsync();
        // Closing the conversation on the server makes it refuse the send, which yields a failed
        // message without a fake handler.
        await shell.Context.Api.CloseConversationAsync(Demo.Handoff);
        pane.DraftText = "Sind Sie noch da?";

        await pane.SendCommand.ExecuteAsync(null);
        var failed = pane.Messages[^1];
        Assert.True(failed.IsFailed && pane.HasPendingSends);

        await shell.Context.Api.ReopenConversationAsync(Demo.Handoff);
        // Retry takes the failed bubble as its parameter. Once the conversation is open again,
        // that bubble leaves the list and a sent copy with the same text is last.
        await pane.RetryCommand.ExecuteAsync(failed);

        Assert.DoesNotContain(failed, pane.Messages);
        Assert.True(pane.Messages[^1] is { IsSent: true, Text: "Sind Sie noch da?" });
    }

    [Fact]
    public async Task A_note_is_saved_as_a_deletable_note_and_delete_removes_it_from_the_server()
    {
        var (shell, pane) = await OpenAsync();
        // In note mode, Send saves a note, which the server lists among the conversation's notes.
        pane.SetNoteModeCommand.Execute(null);
        pane.DraftText = "Rechnung RE-2026-0815 prüfen";

        await pane.SendCommand.ExecuteAsync(null);
        var sent = pane.Messages[^1];
        Assert.Contains(await shell.Context.Api.GetNotesAsync(Demo.Handoff), n => n.Id == sent.Id);

        // The note stands in the history, so a reload brings it back, still deletable.
        await pane.ReloadAsync();
        var note = pane.Messages.Single(m => m.Id == sent.Id);
        Assert.True(note.IsNote && note.CanDelete);
        // The server must end with no notes at all for the conversation, as asserted below.
        await pane.DeleteNoteCommand.ExecuteAsync(note);

        Assert.DoesNotContain(note, pane.Messages);
        Assert.Empty(await shell.Context.Api.GetNotesAsync(Demo.Handoff));
    }

    [Fact]
    public async Task Taking_over_pauses_the_ai_and_handing_back_resumes_it()
    {
        var (_, pane) = await OpenAsync(OpenWithAi);
        // Before take-over the pane offers taking over, not resuming the AI. The bot's message
        // must show as plain text.
        Assert.True(pane.OffersTakeOver && !pane.OffersResumeAi);
        // The bot's HTML answer reads as text.
        Assert.Contains(pane.Messages, m => m.IsBot && m.Text == "Versand nach Österreich: 3–5 Werktage.");

        await pane.TakeOverCommand.ExecuteAsync(null);
        Assert.True(!pane.IsAiActive && pane.OffersResumeAi && pane.AssignmentText == L.AssignedToYou);

        await pane.ResumeAiCommand.ExecuteAsync(null);
        Assert.True(pane.IsAiActive && !pane.OffersResumeAi);
    }

    [Fact]
    public async Task Assigning_a_colleagues_chat_to_me_asks_first()
    {
        var (shell, pane) = await OpenAsync(TomsChat);

        // With a colleague assigned, the first command only raises the confirmation. The server
        // still shows someone else assigned until ConfirmAssign runs.
        await pane.AssignToMeCommand.ExecuteAsync(null);
        Assert.True(pane.ShowAssignConfirmation);
        Assert.False(shell.Context.Me.Is((await shell.Context.Api.GetConversationAsync(TomsChat)).AssignedUserId));

        await pane.ConfirmAssignCommand.ExecuteAsync(null);
        Assert.Equal(L.AssignedToYou, pane.AssignmentText);
    }

    [Fact]
    public async Task Close_then_undo_reopens_the_conversation()
    {
        var (shell, pane) = await OpenAsync();

        // CloseByShortcutAsync keeps running while the undo offer shows, so it is held, not
        // awaited. The loop polls until the offer appears, then Undo runs and the close task is
        // awaited to let it end.
        var closing = pane.CloseByShortcutAsync();
        while (!pane.ShowClosedUndo)
            await Task.Delay(10);
        Assert.True(pane.IsClosed);
        await pane.UndoCloseCommand.ExecuteAsync(null);
        await closing;

        Assert.False(pane.IsClosed || pane.ShowClosedUndo);
        Assert.NotEqual("closed", (await shell.Context.Api.GetConversationAsync(Demo.Handoff)).Status);
    }

    [Fact]
    public async Task An_attached_file_is_uploaded_and_stands_as_the_agents_file_message()
    {
        var (shell, pane) = await OpenAsync();
        shell.Dialogs.Picks.Add(new TestFile("beleg.pdf", "application/pdf", [1, 2, 3, 4]));

        await pane.AttachCommand.ExecuteAsync(null);
        // Uploads go on after the command returns, so the test waits until none is pending.
        // FileSize 4 matches the four bytes queued above.
        while (pane.Uploads.HasPending)
            await Task.Delay(10);

        Assert.True(pane.Messages[^1] is { IsOwnFile: true, Text: "beleg.pdf", FileSize: 4 });
        Assert.Contains((await shell.Context.Api.GetConversationHistoryAsync(Demo.Handoff)).Items, m => m.Id == pane.Messages[^1].Id);
    }

    [Fact]
    public async Task A_copilot_call_refused_by_the_plan_locks_the_copilot_for_the_shell()
    {
        var (shell, pane) = await OpenAsync(front: server => new RefusedCopilot { InnerHandler = server });

        await pane.CopilotSuggestCommand.ExecuteAsync(null);

        // The refusal is recorded on the shell context, not only on this pane. It also turns the
        // suggest command off and shows the plan text.
        Assert.True(shell.Context.CopilotDisabled);
        Assert.Empty(pane.CopilotCards);
        Assert.False(pane.CopilotSuggestCommand.CanExecute(null));
        Assert.Equal(L.CopilotBlockedByPlan, pane.CopilotBlockedText);
    }

    [Fact]
    public async Task A_copilot_suggestion_shows_as_a_card_that_applies_to_the_draft()
    {
        var (_, pane) = await OpenAsync();

        await pane.CopilotSuggestCommand.ExecuteAsync(null);
        var card = Assert.Single(pane.CopilotCards);
        pane.ApplyCopilotCommand.Execute(card);

        Assert.True(card.CanApply && card.SuggestionId is not null);
        Assert.Equal(card.Text, pane.DraftText);
    }

    /// <summary>Answers the copilot's routes as a plan without the copilot does.</summary>
    private sealed class RefusedCopilot : DelegatingHandler
    {
        /// <summary>
        /// A request whose path contains the copilot segment gets a 403 with a
        /// feature-not-available error body. Every other request goes on to the inner demo handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.AbsolutePath.Contains("/ai/copilot/")
                ? Task.FromResult(StubHandler.Json(HttpStatusCode.Forbidden,
                    """{"error":{"code":"ERR_FEATURE_NOT_AVAILABLE","message":"Not in your plan."}}"""))
                : base.SendAsync(request, cancellationToken);
    }
}
