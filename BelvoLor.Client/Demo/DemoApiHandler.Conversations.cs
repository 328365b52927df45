/*
 * Serves the demo server's conversation routes over in-memory conversations. They cover listing
 * with filters and paging, inbox counts, history, sending, internal notes and reactions, and the
 * state changes assign, take over, resume AI, close, reopen and transfer. Every lookup is limited
 * to the caller's tenant, so an id from another tenant reads as not found. Most state changes
 * update the stored conversation, append a system card through AddMessage, which announces it as
 * message.new, and then publish their own event to the tenant. Notes sit in the same message list
 * under the note sender type, which is how History returns them without a separate store.
 */
using System.Net;
using System.Text.Json.Nodes;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Konversationen, Nachrichten, Notizen und Reaktionen des Demo-Servers.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>Closed conversations older than this count as archived.</summary>
    private static readonly TimeSpan ArchiveAfter = TimeSpan.FromDays(7);

    /// <summary>Per message the reactions on it, each with who reacted.</summary>
    private readonly Dictionary<string, List<(string Emoji, string ReactorType, string ReactorId)>> _reactions = [];

    /// <summary>
    /// A conversation of another tenant throws NotFound too, so ids do not reveal anything across
    /// tenants.
    /// </summary>
    private DemoConversation Conversation(Call c, string id) =>
        _conversations.FirstOrDefault(x => x.Id == id && x.TenantId == c.TenantId) ?? throw NotFound();

    /// <summary>
    /// Null for a conversation without messages; in the descending sort, null ranks lowest, so such
    /// conversations come last.
    /// </summary>
    private static DateTimeOffset? LastMessageAt(DemoConversation conversation) => conversation.Messages.Count > 0 ? conversation.Messages.Max(m => m.CreatedAt) : null;

    /// <summary>
    /// Creation time is taken as the earliest message, so when a date filter is given, a
    /// conversation without messages never matches it.
    /// </summary>
    private static DateTimeOffset? CreatedAt(DemoConversation conversation) => conversation.Messages.Count > 0 ? conversation.Messages.Min(m => m.CreatedAt) : null;

    /// <summary>The list honours every filter of ConversationQuery; newest activity first.</summary>
    private JsonObject Conversations(Call c)
    {
        // status is a comma list: "open,handoff" matches either value, compared exactly and
        // without trimming spaces.
        var statuses = c.Arg("status")?.Split(',');
        var search = c.Arg("search");
        // A date that does not parse is ignored rather than rejected.
        var from = DateTimeOffset.TryParse(c.Arg("date_from"), out var f) ? f : (DateTimeOffset?)null;
        var to = DateTimeOffset.TryParse(c.Arg("date_to"), out var t) ? t : (DateTimeOffset?)null;
        // Each filter applies only when its argument is present. The widget filter compares
        // against the single WidgetId, so it keeps all conversations or none. Archived ones are
        // dropped only when include_archived is exactly "false", and a conversation with no
        // ClosedAt is never treated as archived.
        var list = _conversations
            .Where(x => x.TenantId == c.TenantId)
            .Where(x => statuses is null || statuses.Contains(x.Status))
            .Where(x => c.Arg("priority") is not { } priority || x.Priority == priority)
            .Where(x => c.Arg("assigned_to") is not { } user || x.AssignedUserId == user)
            .Where(x => c.Arg("widget_id") is not { } widget || widget == WidgetId)
            .Where(x => c.Arg("visitor_id") is not { } visitor || x.VisitorId == visitor)
            .Where(x => c.Arg("include_archived") != "false" || !(x.ClosedAt < Now - ArchiveAfter))
            .Where(x => (from is null || CreatedAt(x) >= from) && (to is null || CreatedAt(x) <= to))
            .Where(x => string.IsNullOrWhiteSpace(search) || Matches(x, search.Trim()))
            .OrderByDescending(LastMessageAt)
            .ToList();
        // total is the count before paging, and the page holds only the requested slice of the
        // sorted list.
        var paging = c.Paging(20);
        return new JsonObject
        {
            ["conversations"] = Page(list.Select(ConversationJson), paging),
            ["total"] = list.Count,
            ["page"] = paging.Page,
        };
    }

    /// <summary>
    /// A case-insensitive substring search over the subject, the visitor's name and e-mail, and the
    /// text of every message; null fields never match.
    /// </summary>
    private static bool Matches(DemoConversation conversation, string search) =>
        new[] { conversation.Subject, conversation.VisitorName, conversation.VisitorEmail }.Concat(conversation.Messages.Select(m => m.Content))
            .Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>The inbox counts: active is the handoff queue plus the caller's own open claims.</summary>
    private JsonObject ConversationCounts(Call c)
    {
        // Snapshot of the tenant's conversations, so every count below reads the same set.
        var all = _conversations.Where(x => x.TenantId == c.TenantId).ToList();
        bool Mine(DemoConversation x) => x.AssignedUserId == c.UserId;
        // For example, two unassigned handoff conversations and three of the caller's own, one of
        // them closed, give active 2 + 2 = 4, handoff 2, closed 1 and mine 2. Closed counts only
        // the caller's conversations, while open counts the whole tenant's.
        return new JsonObject
        {
            ["active"] = all.Count(x => x.Status == "handoff" || (Mine(x) && x.Status != "closed")),
            ["handoff"] = all.Count(x => x.Status == "handoff"),
            ["open"] = all.Count(x => x.Status == "open"),
            ["closed"] = all.Count(x => x.Status == "closed" && Mine(x)),
            ["mine"] = all.Count(x => Mine(x) && x.Status != "closed"),
        };
    }

    /// <summary>
    /// assigned_user embeds the person object, and visitor_preferred_language is read from the
    /// visitor record at call time, null when no visitor matches.
    /// </summary>
    private JsonObject ConversationJson(DemoConversation conversation) => new()
    {
        ["id"] = conversation.Id,
        ["tenant_id"] = conversation.TenantId,
        ["status"] = conversation.Status,
        ["priority"] = conversation.Priority,
        ["subject"] = conversation.Subject,
        ["assigned_user_id"] = conversation.AssignedUserId,
        ["assigned_user"] = conversation.AssignedUserId is { } user ? PersonJson(user) : null,
        ["visitor_id"] = conversation.VisitorId,
        ["visitor_name"] = conversation.VisitorName,
        ["visitor_email"] = conversation.VisitorEmail,
        ["visitor_presence"] = conversation.VisitorPresence,
        ["visitor_preferred_language"] = _visitors.FirstOrDefault(v => v.Id == conversation.VisitorId)?.Language,
        ["unread_count"] = conversation.UnreadCount,
        ["translation_enabled"] = conversation.TranslationEnabled,
        ["translation_detected_source"] = conversation.TranslationDetectedSource,
        ["ai_disabled_at"] = conversation.AiDisabledAt,
        ["handoff_at"] = conversation.HandoffAt,
        ["closed_at"] = conversation.ClosedAt,
        ["last_message_at"] = LastMessageAt(conversation),
        ["created_at"] = CreatedAt(conversation),
    };

    /// <summary>
    /// metadata is deep-cloned because a JsonNode can belong to only one parent; seen is true once
    /// ReadAt is set.
    /// </summary>
    private static JsonObject MessageJson(DemoConversation conversation, DemoMessage m) => new()
    {
        ["id"] = m.Id,
        ["conversation_id"] = conversation.Id,
        ["sender_type"] = m.SenderType,
        ["sender_id"] = m.SenderId,
        ["sender_name"] = m.SenderName,
        ["content"] = m.Content,
        ["content_type"] = m.ContentType,
        ["metadata"] = m.Metadata?.DeepClone(),
        ["created_at"] = m.CreatedAt,
        ["seen"] = m.ReadAt is not null,
    };

    /// <summary>Changes the priority or the subject, whichever the body names.</summary>
    private static JsonObject? UpdateConversation(Call c, DemoConversation conversation)
    {
        // An unknown priority throws before the subject is touched, so the update fails as a
        // whole.
        if (c.Text("priority") is { } priority)
        {
            conversation.Priority = Priorities.All.Contains(priority) ? priority : throw Invalid("Unknown priority.", "priority");
        }

        // A subject missing from the body keeps the current one.
        conversation.Subject = c.Text("subject") ?? conversation.Subject;
        return null;
    }

    /// <summary>Hands the conversation to a full-seat member of the tenant and tells the new owner.</summary>
    private JsonObject? Assign(Call c, DemoConversation conversation, string userId, string? note = null)
    {
        // The assignee needs a seat in this tenant, and it must be a full seat; each case has its
        // own 400 code.
        var seat = Membership(userId, c.TenantId)
            ?? throw Refused(HttpStatusCode.BadRequest, "ERR_USER_NOT_IN_TENANT", "The person is not a member of this tenant.");
        if (seat.SeatType != "full")
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_ASSIGNEE_LITE_SEAT", "A lite seat cannot take conversations.");
        }

        // Assigning a person turns the AI off, keeps an existing timestamp, and marks a
        // conversation that is not closed as assigned.
        conversation.AssignedUserId = userId;
        conversation.AiDisabledAt ??= Now;
        if (conversation.Status != "closed")
        {
            conversation.Status = "assigned";
        }

        var data = new JsonObject { ["conversation_id"] = conversation.Id, ["assigned_user_id"] = userId };
        // A non-null note is what marks a transfer rather than a plain assignment, both in the
        // event name and in the notification kind.
        Publish(conversation.TenantId, note is null ? "conversation.assigned" : "conversation.transferred", data);
        // Assigning to oneself sends no notification.
        if (userId != c.UserId)
        {
            Notify(conversation.TenantId, userId, note is null ? NotificationKinds.AssignedToMe : NotificationKinds.ChatTransferred,
                conversation.Subject ?? "Konversation", note ?? $"{c.Account.DisplayName} hat Ihnen eine Konversation zugewiesen.",
                conversation.Id);
        }

        return null;
    }

    private JsonObject? TakeOver(Call c, DemoConversation conversation)
    {
        // A takeover is a self-assignment, which publishes conversation.assigned first, followed
        // by a takeover card and an ai_disabled event.
        RequireOpen(conversation);
        Assign(c, conversation, c.UserId);
        AddCard(conversation, ContentTypes.AgentTakeover, new JsonObject { ["agent_name"] = c.Account.DisplayName });
        Publish(conversation.TenantId, "conversation.ai_disabled", new JsonObject { ["conversation_id"] = conversation.Id });
        return null;
    }

    /// <summary>The bot answers again: nobody owns the conversation any more.</summary>
    private JsonObject? ResumeAi(Call c, DemoConversation conversation)
    {
        RequireOpen(conversation);
        // Clearing the owner and the AI timestamp hands the conversation back to the bot as open.
        conversation.AssignedUserId = null;
        conversation.AiDisabledAt = null;
        conversation.Status = "open";
        AddCard(conversation, ContentTypes.AiResumed);
        Publish(conversation.TenantId, "conversation.ai_resumed", new JsonObject { ["conversation_id"] = conversation.Id });
        return null;
    }

    private JsonObject? Close(DemoConversation conversation)
    {
        // The closing message goes through AddMessage, so it is announced as message.new before
        // conversation.closed.
        RequireOpen(conversation);
        conversation.Status = "closed";
        conversation.ClosedAt = Now;
        AddMessage(conversation, "system", null, null, "Gespräch wurde geschlossen.", ContentTypes.System);
        Publish(conversation.TenantId, "conversation.closed", new JsonObject { ["conversation_id"] = conversation.Id });
        return null;
    }

    private JsonObject? Reopen(Call c, DemoConversation conversation)
    {
        // Only a closed conversation can be reopened; any other status is a 409.
        if (conversation.Status != "closed")
        {
            throw Refused(HttpStatusCode.Conflict, "ERR_CONVERSATION_NOT_CLOSED", "The conversation is not closed.");
        }

        // The status comes back as assigned when the conversation still has an owner, and as open
        // otherwise.
        conversation.Status = conversation.AssignedUserId is null ? "open" : "assigned";
        conversation.ClosedAt = null;
        AddCard(conversation, ContentTypes.ConversationReopened, new JsonObject { ["agent_name"] = c.Account.DisplayName });
        Publish(conversation.TenantId, "conversation.reopened", new JsonObject { ["conversation_id"] = conversation.Id });
        return null;
    }

    /// <summary>
    /// To a person, or to a department, which hands it to its online full-seat member with the
    /// fewest open conversations.
    /// </summary>
    private JsonObject? Transfer(Call c, DemoConversation conversation)
    {
        RequireOpen(conversation);
        // A department_id, when present, overrides any user_id in the body.
        var userId = c.Text("user_id");
        if (c.Text("department_id") is { } departmentId)
        {
            var department = InTenant(_departments, c).FirstOrDefault(d => Id(d) == departmentId)
                ?? throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_DEPARTMENT", "Unknown department.");
            // The department picks members other than the current owner who are online with a full
            // seat, ordered by their number of open conversations; the first one wins, and ties
            // keep member order. For example, eligible members with 3 and 1 open conversations
            // give the one with 1.
            userId = department["members"]!.AsArray().Select(m => Text(m, "user_id")!)
                .Where(u => u != conversation.AssignedUserId && Availability(u) == "online" && Membership(u, c.TenantId)?.SeatType == "full")
                .OrderBy(u => _conversations.Count(x => x.AssignedUserId == u && x.Status != "closed"))
                .FirstOrDefault()
                ?? throw Refused(HttpStatusCode.Conflict, "ERR_DEPARTMENT_NO_AGENTS", "Nobody in this department is online.");
        }

        // No target at all, or a direct user_id naming the current owner, is refused.
        if (userId is null || userId == conversation.AssignedUserId)
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_TRANSFER_TARGET", "Choose someone else to transfer to.");
        }

        var note = c.Text("note");
        // A given note doubles as the notification text; otherwise a default text is passed.
        // Either way the non-null note makes Assign treat the call as a transfer.
        Assign(c, conversation, userId, note ?? $"{c.Account.DisplayName} hat Ihnen eine Konversation übergeben.");
        AddCard(conversation, ContentTypes.ConversationTransferred, new JsonObject
        {
            ["from"] = c.Account.DisplayName,
            ["to"] = _accounts.First(a => a.Id == userId).DisplayName,
            ["note"] = note,
        });
        // A transfer note is also kept as an internal note in the thread.
        if (note is not null)
        {
            SaveNote(c, conversation, note);
        }

        return null;
    }

    private JsonObject SetTranslation(Call c, DemoConversation conversation)
    {
        conversation.TranslationEnabled = Flag(c.Body, "enabled");
        // An empty source asks to detect again, and switching on detects once. The demo has no
        // language detector: it takes the language the visitor's browser reports.
        var reported = _visitors.FirstOrDefault(v => v.Id == conversation.VisitorId)?.Language;
        // A non-empty source is taken as given, and an empty string detects again from the
        // visitor's reported language. When the field is absent, the previous source stays, or on
        // switch-on with none yet, the reported language is used; for example, enabling for a
        // visitor reporting en with no source stored sets en.
        conversation.TranslationDetectedSource = c.Text("detected_source") switch
        {
            { Length: > 0 } source => source,
            "" => reported,
            _ => conversation.TranslationDetectedSource ?? (conversation.TranslationEnabled ? reported : null),
        };
        Publish(conversation.TenantId, "conversation.translation_changed", new JsonObject { ["conversation_id"] = conversation.Id });
        return new JsonObject { ["conversation"] = ConversationJson(conversation) };
    }

    /// <summary>
    /// The demo has no translation engine: every visitor text not yet in the target language is
    /// reported as failed for it, with the realtime event the pane listens for.
    /// </summary>
    private JsonObject TranslateNow(Call c, DemoConversation conversation)
    {
        // A missing target query argument is rejected through Invalid.
        var target = c.Arg("target") ?? throw Invalid("target is required.", "target");
        var processed = 0;
        // Only visitor text messages are candidates; ToList takes a copy because a message may be
        // replaced in the list below.
        foreach (var message in conversation.Messages.Where(m => m.SenderType == "visitor" && m.ContentType == "text").ToList())
        {
            var metadata = message.Metadata ?? [];
            // A message counts as already in the target language when its own language_code, else
            // the detected source, else de, equals the target.
            if ((Text(metadata, "language_code") ?? conversation.TranslationDetectedSource ?? "de") == target)
            {
                continue;
            }

            // The metadata object is shared by the stored record, so the failure sticks.
            if (message.Metadata is null)
            {
                // The copy with the new metadata replaces the record at the same index, so the
                // message order is kept.
                var index = conversation.Messages.IndexOf(message);
                conversation.Messages[index] = message with { Metadata = metadata };
            }

            (metadata["translation_errors"] ??= new JsonObject())[target] = "unavailable";
            // processed counts only messages marked failed, not the ones skipped as already in the
            // target.
            processed++;
            Publish(conversation.TenantId, "message.translation_failed",
                new JsonObject { ["conversation_id"] = conversation.Id, ["message_id"] = message.Id, ["target"] = target },
                $"conversation:{conversation.Id}");
        }

        return new JsonObject { ["processed"] = processed };
    }

    private JsonObject History(Call c, DemoConversation conversation)
    {
        // The page is taken oldest first: page 2 with size 100 skips the first 100 messages.
        var paging = c.Paging(100, 500);
        var page = conversation.Messages.OrderBy(m => m.CreatedAt)
            .Skip((paging.Page - 1) * paging.Size).Take(paging.Size).ToList();
        // Reactions are listed only for messages on this page, one entry per emoji with its count
        // and whether the caller reacted as an agent.
        var reactions = new JsonObject();
        foreach (var message in page.Where(m => _reactions.ContainsKey(m.Id)))
        {
            reactions[message.Id] = new JsonArray([.. _reactions[message.Id].GroupBy(r => r.Emoji).Select(g => new JsonObject
            {
                ["emoji"] = g.Key,
                ["emoji_char"] = ReactionKeys.Character(g.Key),
                ["count"] = g.Count(),
                ["reacted_by_me"] = g.Any(r => r.ReactorType == "agent" && r.ReactorId == c.UserId),
            })]);
        }

        return new JsonObject
        {
            ["messages"] = new JsonArray([.. page.Select(m => MessageJson(conversation, m))]),
            ["reactions"] = reactions,
            ["total"] = conversation.Messages.Count,
            ["page"] = paging.Page,
        };
    }

    private JsonObject SendMessage(Call c)
    {
        var conversation = Conversation(c, c.Required("conversation_id"));
        var content = c.Required("content");
        // Required runs before the open check, so a missing content field is reported even on a
        // closed conversation.
        RequireOpen(conversation);
        // content_type defaults to text and is passed through unchecked.
        var message = AddMessage(conversation, "agent", c.UserId, c.Account.DisplayName, content, c.Text("content_type") ?? "text");
        return new JsonObject { ["message"] = MessageJson(conversation, message) };
    }

    private static JsonObject? MarkRead(DemoConversation conversation)
    {
        // Only the counter is reset; the ReadAt of each message is left unchanged.
        conversation.UnreadCount = 0;
        return null;
    }

    /// <summary>Adds the caller's reaction, or takes it back when it is already there.</summary>
    private JsonObject ToggleReaction(Call c, string messageId)
    {
        // The message id alone locates its conversation, searched only within the caller's tenant.
        var conversation = _conversations.FirstOrDefault(x => x.TenantId == c.TenantId && x.Messages.Any(m => m.Id == messageId))
            ?? throw NotFound();
        var emoji = c.Required("emoji");
        if (!ReactionKeys.IsKnown(emoji))
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_EMOJI", "Unknown reaction.");
        }

        // The per-message list is created on the first reaction.
        var reactions = _reactions.TryGetValue(messageId, out var list) ? list : _reactions[messageId] = [];
        // The triple of emoji, sender type and user is one agent's reaction, so each agent toggles
        // each emoji on its own; a successful Remove means it was there.
        var action = reactions.Remove((emoji, "agent", c.UserId)) ? "remove" : "add";
        if (action == "add")
        {
            reactions.Add((emoji, "agent", c.UserId));
        }

        Publish(c.TenantId, "message.reaction", new JsonObject
        {
            ["conversation_id"] = conversation.Id,
            ["message_id"] = messageId,
            ["emoji"] = emoji,
            ["emoji_char"] = ReactionKeys.Character(emoji),
            ["reactor_type"] = "agent",
            ["reactor_id"] = c.UserId,
            ["action"] = action,
        }, $"conversation:{conversation.Id}");
        // The response tells the client whether the toggle added or removed the reaction.
        return new JsonObject { ["action"] = action, ["emoji"] = emoji };
    }

    private JsonObject AddNote(Call c)
    {
        var conversation = Conversation(c, c.Required("conversation_id"));
        // Both fields are required, and unlike SendMessage, a closed conversation still accepts
        // notes.
        return new JsonObject { ["note"] = NoteJson(conversation, SaveNote(c, conversation, c.Required("content"))) };
    }

    /// <summary>
    /// An internal note by the caller (written in the composer, or the note of a transfer). Like the
    /// sample data's note it stands in the thread, so the history brings it back; it is announced to
    /// nobody.
    /// </summary>
    private DemoMessage SaveNote(Call c, DemoConversation conversation, string content)
    {
        // Notes take an id from NewId, not the numbered message scheme, and they skip AddMessage,
        // so no event is published.
        var note = new DemoMessage(NewId(), Now, SenderTypes.Note, c.UserId, c.Account.DisplayName, content, ContentTypes.Text);
        conversation.Messages.Add(note);
        return note;
    }

    private static JsonObject NoteJson(DemoConversation conversation, DemoMessage note) => new()
    {
        ["id"] = note.Id,
        ["conversation_id"] = conversation.Id,
        ["content"] = note.Content,
        ["author_id"] = note.SenderId,
        ["author_name"] = note.SenderName,
        ["created_at"] = note.CreatedAt,
    };

    private static JsonObject Notes(DemoConversation conversation) => new()
    {
        ["notes"] = new JsonArray([.. conversation.Messages.Where(m => m.SenderType == SenderTypes.Note).Select(m => NoteJson(conversation, m))]),
    };

    private JsonObject? DeleteNote(Call c, string id)
    {
        // Only a message with the note sender type can be deleted here; an ordinary message id
        // reads as not found.
        var conversation = _conversations.FirstOrDefault(x => x.TenantId == c.TenantId
            && x.Messages.Any(m => m.Id == id && m.SenderType == SenderTypes.Note)) ?? throw NotFound();
        conversation.Messages.RemoveAll(m => m.Id == id);
        return null;
    }

    private static void RequireOpen(DemoConversation conversation)
    {
        // A closed conversation answers 409, which every state change except reopen relies on.
        if (conversation.Status == "closed")
        {
            throw Refused(HttpStatusCode.Conflict, "ERR_CONVERSATION_CLOSED", "The conversation is closed.");
        }
    }

    /// <summary>A system card: like the sample data, its key is both its content and its content type.</summary>
    private void AddCard(DemoConversation conversation, string key, JsonObject? metadata = null) =>
        AddMessage(conversation, "system", null, null, key, key, metadata);

    /// <summary>Appends a message and announces it to the whole tenant, so the inbox sees it too.</summary>
    private DemoMessage AddMessage(DemoConversation conversation, string senderType, string? senderId, string? senderName,
        string content, string contentType = "text", JsonObject? metadata = null)
    {
        // A deleted note leaves the count short, so the number moves past ids still in use.
        var number = conversation.Messages.Count + 100;
        // For example, 5 messages give candidate 105; if that id is taken, 106 is tried next, and
        // so on until a free id turns up.
        while (conversation.Messages.Any(m => m.Id == DemoData.MessageId(conversation.Id, number)))
        {
            number++;
        }

        // System messages pass null for the sender id and name.
        var message = new DemoMessage(DemoData.MessageId(conversation.Id, number), Now,
            senderType, senderId!, senderName!, content, contentType, metadata);
        conversation.Messages.Add(message);
        var data = MessageJson(conversation, message);
        // The event repeats the id as message_id beside the full message fields.
        data["message_id"] = message.Id;
        Publish(conversation.TenantId, "message.new", data);
        return message;
    }
}
