using System.Diagnostics.CodeAnalysis;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Routes a realtime batch into the open conversation and/or the inbox. Carries no Avalonia types,
/// so the routing is unit-testable; posting back to the UI thread is the caller's job (the router
/// only ever invokes the collaborators it was given once per batch).
/// </summary>
public sealed class RealtimeEventRouter
{
    private readonly InboxViewModel _inbox;
    private readonly Func<ConversationViewModel?> _openConversation;
    private readonly Action _scheduleListRefresh;
    private readonly Action<NotificationEvent>? _onNotification;
    private readonly Action<TeamChatEvent>? _onTeamEvent;
    private readonly Action<VisitorPresenceEvent>? _onVisitorPresence;

    /// <param name="onNotification">
    /// Surfaces <c>notification.new</c> (Desktop foreground/background/OS-notification presentation).
    /// </param>
    /// <param name="onTeamEvent">
    /// Surfaces <c>team.message.new</c> / <c>team.message.updated</c>, <c>team.read</c> and
    /// <c>team.channel.*</c> (live team chat).
    /// </param>
    /// <param name="onVisitorPresence">
    /// Fires once per <c>visitor.presence.update</c> applied to the inbox plus the open conversation,
    /// so the active-visitors panel can refresh from its snapshot (after the dot updates instantly).
    /// </param>
    public RealtimeEventRouter(InboxViewModel inbox, Func<ConversationViewModel?> openConversation,
        Action scheduleListRefresh, Action<NotificationEvent>? onNotification = null,
        Action<TeamChatEvent>? onTeamEvent = null, Action<VisitorPresenceEvent>? onVisitorPresence = null)
    {
        _inbox = inbox;
        _openConversation = openConversation;
        _scheduleListRefresh = scheduleListRefresh;
        _onNotification = onNotification;
        _onTeamEvent = onTeamEvent;
        _onVisitorPresence = onVisitorPresence;
    }

    public void Route(IReadOnlyList<RealtimeEvent> events)
    {
        var needsListRefresh = false;
        // The open conversation is read once, so every event in the batch is matched against the
        // same pane even if another conversation opens while the batch is handled.
        var open = _openConversation();

        foreach (var ev in events)
        {
            var conversationId = ev.ConversationId();
            // A null or unmatched ConversationId never counts as open, so pane-only events for it
            // are dropped.
            var isOpen = open is not null && conversationId == open.Id;

            switch (ev.Event)
            {
                case "message.new":
                    var message = ev.ToMessage();
                    if (message is not null)
                    {
                        if (isOpen)
                        {
                            // The pane is updated first and then the inbox row. Messages for other
                            // conversations only set the refresh flag, because the inbox is not
                            // patched for chats that are not open.
                            open!.ReceiveLive(message);
                            _inbox.OnLiveMessage(message);
                        }
                        else
                        {
                            needsListRefresh = true;
                        }
                    }
                    break;

                case "typing.start":
                case "typing.stop":
                case "typing.preview": // live text preview
                    if (isOpen)
                    {
                        var typing = ev.ToTyping();
                        if (typing is not null) open!.SetTyping(typing);
                    }
                    break;

                case "ai.stream.start":
                case "ai.stream.delta":
                case "ai.stream.end":
                    if (isOpen) open!.OnAiStream(ev);
                    break;

                case "ai.handoff":
                case "conversation.assigned":
                case "conversation.reopened":
                case "conversation.closed":
                case "conversation.ai_disabled":
                case "conversation.transferred":
                case "conversation.ai_resumed":
                    // The header reload is fire-and-forget, so a fault in it is not seen here and
                    // does not stop the batch.
                    if (isOpen) _ = open!.ReloadHeaderAsync();
                    // The list is refreshed whether or not the conversation is open, since its
                    // status or owner shown in the list has changed.
                    needsListRefresh = true;
                    break;

                case "conversation.new":
                    needsListRefresh = true;
                    break;

                case "visitor.presence.update":
                {
                    var presence = ev.ToVisitorPresence();
                    if (presence is null) break;
                    _inbox.UpdateVisitorPresence(presence.VisitorId, presence.Status);
                    // The inbox always gets the presence update, while the pane applies it only to
                    // its own visitor, matched by VisitorId.
                    open?.UpdateVisitorPresence(presence.VisitorId, presence.Status);
                    // After the dot updates, ask for an authoritative snapshot — the active-visitors panel
                    // schedules it only when open + connected (a closed panel skips it, and reopening re-fetches;
                    // a failed one is retried by the panel's aggregated-freshness poll).
                    _onVisitorPresence?.Invoke(presence);
                    break;
                }

                case "copilot.suggestion":
                {
                    var suggestion = ev.ToCopilotSuggestion();
                    if (suggestion is null) { break; }
                    // Route to the conversation that produced the suggestion, regardless of which one
                    // is open — a visitor message in another chat must not pop into this pane.
                    ConversationViewModel? target = suggestion.ConversationId is null
                        ? open
                        : (isOpen ? open : null);
                    target?.AddCopilotSuggestion(suggestion.Text, suggestion.SuggestionId, suggestion.Sources);
                    break;
                }

                case "message.translated":
                case "message.translation_failed":
                    if (isOpen)
                    {
                        var translation = ev.ToTranslation();
                        if (translation is not null) open!.OnTranslation(translation);
                    }
                    break;

                case "conversation.translation_changed":
                    if (isOpen) _ = open!.ReloadHeaderAsync(); // the switch lives in the header/gear menu
                    break;

                case "message.reaction":
                    if (isOpen)
                    {
                        var reaction = ev.ToReaction();
                        if (reaction is not null) { open!.OnReaction(reaction); }
                    }
                    break;

                case "message.read":
                    if (isOpen)
                    {
                        var read = ev.ToRead();
                        if (read is not null) { open!.OnVisitorRead(read); }
                    }
                    break;

                case "notification.new":
                {
                    var notification = ev.ToNotification();
                    if (notification is not null) { _onNotification?.Invoke(notification); }
                    // Team messages live in the team-chat pane (FAB), not the inbox list — no refresh.
                    needsListRefresh |= !NotificationKinds.IsTeamMessage(notification?.Kind);
                    break;
                }

                case "team.message.new":
                case "team.message.updated":
                case "team.read":
                case "team.channel.updated":
                case "team.channel.added":
                {
                    var teamEvent = ev.ToTeamChatEvent();
                    // Team events never set the refresh flag because they do not affect the
                    // conversation list.
                    if (teamEvent is not null) { _onTeamEvent?.Invoke(teamEvent); }
                    break;
                }

                // Unknown event names are ignored, so newer server events do not break older
                // clients.
                default:
                    break;
            }
        }

        // However many events in the batch ask for it, the refresh is scheduled at most once per
        // batch, after the loop. An empty batch never schedules one.
        if (needsListRefresh) _scheduleListRefresh();
    }
}
