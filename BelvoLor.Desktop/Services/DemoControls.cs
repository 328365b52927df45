/*
 * Forwards each action of the demo control panel to one of three objects: the fake server, the
 * simulated audio recorder or the optional demo update service. Most toggles read a flag from the
 * server, invert it, write it back through the matching setter and return the new value, which the
 * panel can show as the current state. A few toggles leave the flip to the server or the recorder
 * and just return what they report. Simulations pass their arguments straight through, so the
 * conversation ids and silent flags mean whatever the server makes of them.
 */
using System;
using System.Threading.Tasks;
using BelvoLor.Client.Demo;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// The desktop side of the demo control panel. Thin on purpose: the triggers live in the fake
/// server, the actions it needs live here (audio and updates).
/// </summary>
public sealed class DemoControls(DemoApiHandler server, SimulatedAudioRecorder recorder, DemoUpdateService? updates = null) : IDemoControls
{
    /// <summary>
    /// Both handoff simulations pass this same five-second wait to the server, so the silent and
    /// audible cases start after the same delay.
    /// </summary>
    private static readonly TimeSpan HandoffDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// When no update service was supplied, false means nothing changed, not that the offer was
    /// switched off.
    /// </summary>
    public bool ToggleUpdateOffer()
    {
        if (updates is null)
        {
            return false;
        }

        // CheckAsync in DemoUpdateService returns an update only while OffersUpdate is true, so
        // the panel's next update check reflects this flip.
        updates.OffersUpdate = !updates.OffersUpdate;
        return updates.OffersUpdate;
    }

    public Task SimulateHandoffLaterAsync() => server.SimulateHandoffLaterAsync(HandoffDelay);

    public Task SimulateSilentHandoffLaterAsync() => server.SimulateHandoffLaterAsync(HandoffDelay, silent: true);

    public void SimulateVisitorFile(string conversationId, DemoVisitorFile kind) =>
        server.SimulateVisitorFile(conversationId, kind);

    public void FailNextUpload() => server.FailNextUpload();

    /// <summary>
    /// Same pattern as the other toggles: with UploadsDisabled false, now becomes true, the server
    /// is set to true and true is returned. The read and the write are separate calls with no lock
    /// between them.
    /// </summary>
    public bool ToggleUploadsDisabled()
    {
        var now = !server.UploadsDisabled;
        server.SetUploadsDisabled(now);
        return now;
    }

    public bool ToggleCopilotDisabled()
    {
        var now = !server.CopilotDisabledByPlan;
        server.SetCopilotDisabledByPlan(now);
        return now;
    }

    public bool ToggleAiNotConfigured()
    {
        var now = !server.AiNotConfigured;
        server.SetAiNotConfigured(now);
        return now;
    }

    public bool ToggleTeamChatDisabled()
    {
        var now = !server.TeamChatDisabledByPlan;
        server.SetTeamChatDisabledByPlan(now);
        return now;
    }

    /// <summary>
    /// Unlike the plan-wide toggles, this flips the disabled state for the given conversation id
    /// only; the return value is that conversation's new disabled state.
    /// </summary>
    public bool ToggleCopilotForConversation(string conversationId)
    {
        var now = !server.IsCopilotDisabled(conversationId);
        server.SetCopilotDisabled(conversationId, now);
        return now;
    }

    public bool ToggleTicketsDisabled()
    {
        var now = !server.TicketsDisabledByPlan;
        server.SetTicketsDisabledByPlan(now);
        return now;
    }

    public bool ToggleTicketWritesDenied()
    {
        var now = !server.TicketWritesDenied;
        server.SetTicketWritesDenied(now);
        return now;
    }

    public Task SimulateVisitorMessageAsync(string conversationId) =>
        server.SimulateVisitorMessageAsync(conversationId, null);

    public void SimulateNewHandoff() => server.SimulateNewHandoff();

    public void SimulateColleagueTakeover(string conversationId) => server.SimulateColleagueTakeover(conversationId);

    public void SimulateSilentColleagueTakeover(string conversationId) =>
        server.SimulateColleagueTakeover(conversationId, silent: true);

    public Task SimulateAiReplyAsync(string conversationId) => server.SimulateAiReplyAsync(conversationId);

    public void SimulateConnectionDrop() => server.SimulateConnectionDrop();

    public void SimulateColleagueTransfer(bool silent) => server.SimulateColleagueTransferToMe(silent);

    public void SimulateColleagueAssign() => server.SimulateColleagueAssignToMe();

    public void SimulateTeamMessage(bool mention) => server.SimulateTeamMessage(mention);

    public bool ToggleDepartmentsDisabled()
    {
        bool now = !server.DepartmentsDisabledByPlan;
        server.SetDepartmentsDisabledByPlan(now);
        return now;
    }

    public void SimulateFrenchVisitor(bool failTranslation) => server.SimulateFrenchVisitor(failTranslation);

    public bool ToggleTranslateNowDisabled()
    {
        bool now = !server.TranslateNowDisabledByPlan;
        server.SetTranslateNowDisabledByPlan(now);
        return now;
    }

    public void SimulateVisitorReaction() => server.SimulateVisitorReaction();

    public void SimulateVisitorRead() => server.SimulateVisitorRead();

    public bool ToggleReactionsDisabled()
    {
        bool now = !server.ReactionsDisabledByPlan;
        server.SetReactionsDisabledByPlan(now);
        return now;
    }

    public bool ToggleContactDeleteForbidden()
    {
        bool now = !server.ContactDeleteForbidden;
        server.SetContactDeleteForbidden(now);
        return now;
    }

    public void SimulateVisitorArrives() => server.SimulateVisitorArrives();

    public void SimulateVisitorLeaves() => server.SimulateVisitorLeaves();

    /// <summary>
    /// The server flips this flag itself and returns the resulting state, so there is no separate
    /// read here.
    /// </summary>
    public bool ToggleStartConversationForbidden() => server.ToggleStartConversationForbidden();

    public bool ToggleStartWithoutWidget() => server.ToggleStartWithoutWidget();

    public bool ToggleDictationFailure(DemoDictationFailure failure) => server.ToggleDictationFailure(failure);

    public void FailNextRecording(AudioRecorderFailure failure) => recorder.FailNextStart = failure;

    /// <summary>
    /// The assignment expression returns the value just stored, so the caller gets UseReal as it is
    /// after the flip.
    /// </summary>
    public bool ToggleRealMicrophone() => recorder.UseReal = !recorder.UseReal;

    public void FailNextPreferencesSave() => server.FailNextPreferencesSave();

    public bool ToggleKnowledgeBaseDisabled() => server.ToggleKnowledgeBaseDisabled();
}
