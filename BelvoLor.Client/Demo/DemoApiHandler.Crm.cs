/*
 * Keeps the demo server's contacts, tickets, ticket comments, visitors, notifications and
 * notification settings in memory and answers the matching calls from them. Lists are narrowed per
 * call, sorted and cut into pages. Writes change the stored JsonObject instances and hand back
 * deep clones, so a response never shares nodes with stored state. Contacts are soft-deleted
 * through deleted_at and checked as a whole after each write, ticket changes need a full seat, and
 * visitor sessions are derived from each visitor's page list. Notify reads the user's lazily
 * created preferences before it stores and publishes a notification.
 */
using System.Net;
using System.Text.Json.Nodes;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Kontakte, Tickets, Besucher, Benachrichtigungen und ihre Einstellungen des Demo-Servers.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>The one chat widget of every demo tenant.</summary>
    private const string WidgetId = "w-web";

    /// <summary>
    /// Each list holds the rows of every tenant. The readers narrow them per call, either through
    /// InTenant or by comparing tenant_id or TenantId.
    /// </summary>
    private readonly List<JsonObject> _contacts = [];
    private readonly List<JsonObject> _tickets = [];
    private readonly List<JsonObject> _ticketComments = [];
    private readonly List<JsonObject> _notifications = [];
    /// <summary>
    /// Preference documents are keyed by user id only, so one document serves a user in every
    /// tenant. Preferences fills it lazily and SavePreferences replaces it.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _preferences = [];
    private readonly List<DemoVisitor> _visitors = [];

    /// <summary>A visitor of a tenant's site with its current browsing session.</summary>
    private sealed class DemoVisitor
    {
        public required string Id { get; init; }
        public required string TenantId { get; init; }
        public string? Name { get; init; }
        public string? Email { get; init; }
        public string Language { get; init; } = "de";
        /// <summary>
        /// Compared against "offline" throughout: any other value counts as online and keeps the
        /// current session active.
        /// </summary>
        public required string Presence { get; set; }
        public required DateTimeOffset FirstSeenAt { get; init; }
        /// <summary>
        /// Counts visits including the current one. VisitorActivity adds Sessions - 1 ended earlier
        /// visits, and LiveVisitors reports is_returning when this is above 1.
        /// </summary>
        public int Sessions { get; set; } = 1;
        public string SessionId { get; set; } = NewId();
        /// <summary>
        /// Must hold at least one page, since LiveVisitors and VisitorActivity take Min and Max of
        /// the timestamps, which throw on an empty list.
        /// </summary>
        public List<(string Url, string Title, DateTimeOffset At)> Pages { get; set; } = [];
        public string Referrer { get; init; } = "google.com";
    }

    // --- Contacts --------------------------------------------------------

    private IEnumerable<JsonObject> LiveContacts(Call c) => InTenant(_contacts, c).Where(k => Date(k, "deleted_at") is null);

    private JsonObject Contacts(Call c)
    {
        // A null or whitespace search trims to empty and matches every live contact. Otherwise a
        // contact matches when any of the four fields contains the text, ignoring case; a missing
        // field never matches.
        var search = c.Arg("search")?.Trim();
        var list = LiveContacts(c).Where(k => string.IsNullOrEmpty(search)
            || new[] { "name", "email", "company", "phone" }.Any(f => Text(k, f)?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
        // Any sort_by other than "score" sorts by latest activity, falling back to created_at for
        // contacts never active. A missing score sorts as 0.
        list = c.Arg("sort_by") == "score"
            ? list.OrderByDescending(k => (int?)k["score"] ?? 0)
            : list.OrderByDescending(k => Date(k, "last_activity_at") ?? Date(k, "created_at"));
        // Materialized before paging so that total counts all matches, not just the returned page.
        var all = list.ToList();
        var paging = c.Paging(25);
        return new JsonObject { ["contacts"] = Page(all, paging), ["total"] = all.Count, ["page"] = paging.Page };
    }

    private JsonObject CreateContact(Call c)
    {
        // Defaults go in first, so ApplyContact can override type, tags and the rest from the body
        // and validate the finished object before it is stored.
        var contact = ApplyContact(c, new JsonObject
        {
            ["id"] = NewId(),
            ["tenant_id"] = c.TenantId,
            ["type"] = "contact",
            ["tags"] = new JsonArray(),
            ["score"] = 0,
            ["created_at"] = Now,
        });
        // Stored only after ApplyContact returns, so a refused contact leaves no trace.
        _contacts.Add(contact);
        // A JsonNode can have only one parent, so the stored object cannot go into the response
        // itself; the clone also keeps the caller from editing stored state.
        return new JsonObject { ["contact"] = contact.DeepClone() };
    }

    private JsonObject UpdateContact(Call c, JsonObject contact)
    {
        // Works on a clone, so a validation or conflict error leaves the stored contact unchanged.
        // The contact must be the instance held in _contacts, because IndexOf finds it by
        // reference.
        var changed = ApplyContact(c, (JsonObject)contact.DeepClone());
        _contacts[_contacts.IndexOf(contact)] = changed;
        return new JsonObject { ["contact"] = changed.DeepClone() };
    }

    /// <summary>Writes the fields the body names ("" clears) and checks the result as a whole.</summary>
    private JsonObject ApplyContact(Call c, JsonObject contact)
    {
        foreach (var field in new[] { "email", "name", "phone", "company", "notes", "type", "visitor_id" })
        {
            // Only fields present as JSON values are written. An absent field or a JSON null keeps
            // the current value, while a string that trims to empty clears it to null.
            if (c.Body?[field] is JsonValue)
            {
                contact[field] = c.Text(field)?.Trim() is { Length: > 0 } value ? value : null;
            }
        }

        // Tags are replaced as a whole, never merged. The deep clone is needed because the body's
        // array already has a parent.
        if (c.Body?["tags"] is JsonArray tags)
        {
            contact["tags"] = tags.DeepClone();
        }

        var email = Text(contact, "email");
        if (email is null || email.Contains(' ') || email.IndexOf('@') is < 1 || email.LastIndexOf('.') < email.IndexOf('@'))
        {
            throw Invalid("A valid e-mail address is required.", "email");
        }

        // Also checked after merging: the resulting type, including one cleared by "", must be in
        // Contact.KnownTypes.
        if (!Contact.KnownTypes.Contains(Text(contact, "type")))
        {
            throw Invalid("Unknown contact type.", "type");
        }

        // Duplicates are compared ignoring case among live contacts only, skipping the contact
        // itself by id. A soft-deleted contact therefore never blocks its address.
        return LiveContacts(c).Any(k => Id(k) != Id(contact) && string.Equals(Text(k, "email"), email, StringComparison.OrdinalIgnoreCase))
            ? throw Refused(HttpStatusCode.Conflict, "ERR_CONFLICT", "A contact with this e-mail address exists.")
            : contact;
    }

    /// <summary>
    /// Soft delete: the row stays in _contacts with deleted_at set, which hides it from
    /// LiveContacts and lets RestoreContact bring it back.
    /// </summary>
    private JsonObject? DeleteContact(JsonObject contact)
    {
        contact["deleted_at"] = Now;
        return null;
    }

    private static JsonObject RestoreContact(JsonObject contact)
    {
        // Clearing deleted_at returns the row to LiveContacts with its old id and fields.
        contact["deleted_at"] = null;
        return new JsonObject { ["contact"] = contact.DeepClone() };
    }

    // --- Tickets ---------------------------------------------------------

    private JsonObject Tickets(Call c)
    {
        // Most recently updated first. AddTicketComment and ResolveTicket both set updated_at,
        // which lifts a ticket to the top.
        var list = InTenant(_tickets, c).OrderByDescending(t => Date(t, "updated_at")).ToList();
        var paging = c.Paging(25);
        return new JsonObject { ["tickets"] = Page(list, paging), ["total"] = list.Count, ["page"] = paging.Page };
    }

    private JsonObject Ticket(Call c, string id) => Find(InTenant(_tickets, c), id);

    /// <summary>
    /// Comments are matched by ticket_id alone, so internal comments are included as well.
    /// </summary>
    private JsonObject TicketComments(JsonObject ticket) =>
        new() { ["comments"] = Clones(_ticketComments.Where(t => Text(t, "ticket_id") == Id(ticket))) };

    /// <summary>
    /// Any status other than resolved or closed counts as open, including a missing status.
    /// </summary>
    private static bool IsOpen(JsonObject ticket) => Text(ticket, "status") is not ("resolved" or "closed");

    private JsonObject TicketCounts(Call c) => new()
    {
        ["open"] = InTenant(_tickets, c).Count(IsOpen),
        ["assigned_to_me"] = InTenant(_tickets, c).Count(t => IsOpen(t) && Text(t, "assigned_user_id") == c.UserId),
    };

    private JsonObject AddTicketComment(Call c, JsonObject ticket)
    {
        // Runs before content is read, so a lite seat gets 403 whatever the body holds.
        RequireFullSeat(c);
        var comment = new JsonObject
        {
            ["id"] = NewId(),
            ["ticket_id"] = Id(ticket),
            ["content"] = c.Required("content"),
            ["is_internal"] = Flag(c.Body, "is_internal"),
            ["user"] = PersonJson(c.UserId),
            ["created_at"] = Now,
        };
        _ticketComments.Add(comment);
        ticket["updated_at"] = Now;
        return new JsonObject { ["comment"] = comment.DeepClone() };
    }

    private JsonObject? ResolveTicket(Call c, JsonObject ticket)
    {
        RequireFullSeat(c);
        // Sets the status whatever it was before, so this also turns a closed ticket into a
        // resolved one.
        ticket["status"] = "resolved";
        ticket["updated_at"] = Now;
        return null;
    }

    /// <summary>A lite seat reads tickets but does not change them.</summary>
    private static void RequireFullSeat(Call c)
    {
        // Any other seat type, including null, is refused.
        if (c.Membership.SeatType != "full")
        {
            throw Refused(HttpStatusCode.Forbidden, "ERR_LITE_SEAT_RESTRICTED", "A lite seat cannot change tickets.");
        }
    }

    // --- Visitors --------------------------------------------------------

    private IEnumerable<DemoVisitor> Online(Call c) => _visitors.Where(v => v.TenantId == c.TenantId && v.Presence != "offline");

    /// <summary>
    /// A visitor of another tenant gives the same NotFound as an unknown id.
    /// </summary>
    private DemoVisitor Visitor(Call c, string id) =>
        _visitors.FirstOrDefault(v => v.Id == id && v.TenantId == c.TenantId) ?? throw NotFound();

    /// <summary>
    /// Lists only visitors whose presence is not offline. started_at and last_seen_at are the
    /// earliest and latest page timestamps, and active_conversation_id is the visitor's first
    /// conversation that is not closed, or null.
    /// </summary>
    private JsonObject LiveVisitors(Call c) => new()
    {
        ["mode"] = "mixed",
        ["entries"] = new JsonArray([.. Online(c).Select(v => new JsonObject
        {
            ["session_id"] = v.SessionId,
            ["has_consent"] = true,
            ["widget_id"] = WidgetId,
            ["started_at"] = v.Pages.Min(p => p.At),
            ["presence_status"] = v.Presence,
            ["visitor"] = new JsonObject
            {
                ["id"] = v.Id,
                ["name"] = v.Name,
                ["email"] = v.Email,
                ["metadata"] = new JsonObject { ["language"] = v.Language },
                ["first_seen_at"] = v.FirstSeenAt,
                ["last_seen_at"] = v.Pages.Max(p => p.At),
            },
            ["total_sessions"] = v.Sessions,
            ["page_count"] = v.Pages.Count,
            ["is_returning"] = v.Sessions > 1,
            ["active_conversation_id"] = _conversations.FirstOrDefault(x => x.VisitorId == v.Id && x.Status != "closed")?.Id,
        })]),
    };

    /// <summary>The current session with its pages, and before it the earlier visits as ended sessions.</summary>
    private JsonObject VisitorActivity(DemoVisitor visitor)
    {
        var started = visitor.Pages.Min(p => p.At);
        var last = visitor.Pages.Max(p => p.At);
        // Each pageview's duration is the gap to the next page in list order, in whole seconds,
        // and the last page has none. Example: pages at 10:00:00 and 10:02:30 give 150 and null.
        // The current session gets ended_at only when the visitor is offline.
        var sessions = new JsonArray(new JsonObject
        {
            ["id"] = visitor.SessionId,
            ["is_active"] = visitor.Presence != "offline",
            ["status"] = visitor.Presence != "offline" ? "active" : "ended",
            ["presence_status"] = visitor.Presence,
            ["started_at"] = started,
            ["ended_at"] = visitor.Presence != "offline" ? null : last,
            ["last_interaction_at"] = last,
            ["referrer_domain"] = visitor.Referrer,
            ["country"] = "DE",
            ["language"] = visitor.Language,
            ["device"] = "desktop",
            ["browser"] = "Firefox",
            ["os"] = "Windows",
            ["pageviews"] = new JsonArray([.. visitor.Pages.Select((p, i) => new JsonObject
            {
                ["event_type"] = "pageview",
                ["url"] = p.Url,
                ["title"] = p.Title,
                ["duration"] = i + 1 < visitor.Pages.Count ? (int)(visitor.Pages[i + 1].At - p.At).TotalSeconds : null,
                ["timestamp"] = p.At,
            })]),
        });
        // Earlier visits are synthesized one per day from FirstSeenAt, each lasting six minutes.
        // Example: Sessions = 3 adds visit-1 starting at FirstSeenAt and visit-2 one day later;
        // Sessions = 1 adds none.
        for (var visit = 1; visit < visitor.Sessions; visit++)
        {
            sessions.Add(new JsonObject
            {
                ["id"] = $"{visitor.Id}-visit-{visit}",
                ["is_active"] = false,
                ["status"] = "ended",
                ["started_at"] = visitor.FirstSeenAt.AddDays(visit - 1),
                ["ended_at"] = visitor.FirstSeenAt.AddDays(visit - 1).AddMinutes(6),
            });
        }

        return new JsonObject { ["sessions"] = sessions };
    }

    /// <summary>The caller writes first: the visitor's open conversation goes on (and becomes theirs when nobody
    /// owns it), else a new conversation, already theirs, with the message in it.</summary>
    private JsonObject StartConversation(Call c, DemoVisitor visitor)
    {
        // The message is required before the widget is checked. A missing widget_id is accepted;
        // only a different one is refused.
        var message = c.Required("message");
        if (c.Text("widget_id") is { } widget && widget != WidgetId)
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_WIDGET", "Unknown widget.");
        }

        // Only the visitor's first non-closed conversation continues. Its current owner is kept
        // when set, and no conversation.new event is published for it.
        if (_conversations.FirstOrDefault(x => x.VisitorId == visitor.Id && x.Status != "closed") is { } open)
        {
            if (open.AssignedUserId is null)
            {
                Assign(c, open, c.UserId);
            }

            AddMessage(open, "agent", c.UserId, c.Account.DisplayName, message);
            return new JsonObject { ["conversation"] = new JsonObject { ["id"] = open.Id } };
        }

        // A new conversation starts assigned to the caller with AiDisabledAt set. It copies the
        // visitor's name, e-mail and presence as they are at this moment.
        var conversation = new DemoConversation
        {
            Id = NewId(),
            TenantId = c.TenantId,
            Status = "assigned",
            Priority = "normal",
            AssignedUserId = c.UserId,
            VisitorId = visitor.Id,
            VisitorName = visitor.Name,
            VisitorEmail = visitor.Email,
            VisitorPresence = visitor.Presence,
            AiDisabledAt = Now,
        };
        _conversations.Add(conversation);
        AddMessage(conversation, "agent", c.UserId, c.Account.DisplayName, message);
        Publish(c.TenantId, "conversation.new", new JsonObject { ["conversation_id"] = conversation.Id });
        return new JsonObject { ["conversation"] = new JsonObject { ["id"] = conversation.Id } };
    }

    // --- Notifications and their preferences ------------------------------

    private IEnumerable<JsonObject> MyNotifications(Call c) => _notifications
        .Where(n => Text(n, "tenant_id") == c.TenantId && Text(n, "user_id") == c.UserId)
        .OrderByDescending(n => Date(n, "created_at"));

    /// <summary>
    /// Newest first, 30 per page. Unlike the contact and ticket lists, no total is returned.
    /// </summary>
    private JsonObject Notifications(Call c) =>
        new() { ["notifications"] = Page(MyNotifications(c), c.Paging(30)) };

    /// <summary>
    /// Marks each given object read in place, so the sequence must yield the stored notifications,
    /// as MyNotifications does, not clones.
    /// </summary>
    private static JsonObject? ReadNotifications(IEnumerable<JsonObject> notifications)
    {
        foreach (var notification in notifications)
        {
            notification["is_read"] = true;
        }

        return null;
    }

    /// <summary>Stores a notification and pushes it to the user's room, unless the user switched the kind off in the app.</summary>
    private void Notify(string tenantId, string userId, string kind, string title, string body,
        string? conversationId = null, string? channelId = null, bool mention = false)
    {
        // Only an explicit boolean false for in_app on this kind suppresses the notification. A
        // kind absent from the preferences, or a non-boolean value, still notifies. Reading the
        // preferences here also stores the defaults for a user who had none.
        if (Preferences(userId)["events"]?[kind]?["in_app"] is JsonValue inApp && inApp.TryGetValue(out bool on) && !on)
        {
            return;
        }

        // mention is stored as the string "true" or "false", not as a boolean.
        var notification = new JsonObject
        {
            ["id"] = NewId(),
            ["tenant_id"] = tenantId,
            ["user_id"] = userId,
            ["event"] = kind,
            ["title"] = title,
            ["body"] = body,
            ["conversation_id"] = conversationId,
            ["metadata"] = new JsonObject { ["channel_id"] = channelId, ["mention"] = mention ? "true" : "false" },
            ["created_at"] = Now,
            ["is_read"] = false,
        };
        _notifications.Add(notification);
        // The pushed payload is a clone with notification_id and timestamp added, so these keys
        // never reach the stored notification. It is published to the user's room only.
        var data = (JsonObject)notification.DeepClone();
        data["notification_id"] = Id(notification);
        data["timestamp"] = Now;
        Publish(tenantId, "notification.new", data, UserRoom(tenantId, userId));
    }

    /// <summary>The stored document; a user who never saved gets the defaults of every known event.</summary>
    private JsonObject Preferences(string userId)
    {
        // A first read stores the defaults, so later reads and Notify see the same object and
        // changes to it persist.
        if (!_preferences.TryGetValue(userId, out var preferences))
        {
            preferences = new JsonObject
            {
                ["events"] = new JsonObject(NotificationPreferences.Defaults.Select(d => KeyValuePair.Create(d.Key,
                    (JsonNode?)new JsonObject { ["in_app"] = d.Value.InApp, ["push"] = d.Value.Push }))),
                ["sound_enabled"] = true,
                ["quiet_hours"] = new JsonObject
                {
                    ["enabled"] = false,
                    ["tz"] = "Europe/Berlin",
                    ["days"] = new JsonArray(0, 1, 2, 3, 4),
                    ["start"] = "22:00",
                    ["end"] = "07:00",
                },
            };
            _preferences[userId] = preferences;
        }

        return preferences;
    }

    private JsonObject PreferencesJson(string userId)
    {
        // Cloned so that known_events, the keys of the defaults, goes into the response only and
        // never into the stored document.
        var document = (JsonObject)Preferences(userId).DeepClone();
        document["known_events"] = new JsonArray([.. NotificationPreferences.Defaults.Keys]);
        return new JsonObject { ["preferences"] = document };
    }

    /// <summary>Replaces the document; quiet hours must name their times as HH:mm.</summary>
    private JsonObject? SavePreferences(Call c)
    {
        // A missing body is refused. quiet_hours is validated only when it is an object; the rest
        // of the document is stored as sent.
        var document = c.Body ?? throw Invalid("The preferences are missing.");
        if (document["quiet_hours"] is JsonObject quiet
            && !(QuietHours.IsTime(Text(quiet, "start")) && QuietHours.IsTime(Text(quiet, "end"))))
        {
            throw Invalid("Quiet hours need times as HH:mm.", "quiet_hours");
        }

        // known_events is dropped, so a document read through PreferencesJson and sent back
        // unchanged is stored without it.
        document.Remove("known_events");
        // Replaces the whole document. Events left out are no longer in it, and Notify then treats
        // them as switched on.
        _preferences[c.UserId] = document;
        return null;
    }
}
