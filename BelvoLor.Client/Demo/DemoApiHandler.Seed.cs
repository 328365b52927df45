/*
 * Fills the handler's in-memory stores once, from the instant passed to Seed. It creates
 * departments, canned answers, articles, snippets, contacts, tickets with comments, a translated
 * conversation, visitors, team channels with messages, notifications and one file. Local functions
 * build the entries, most of them through Item, which puts id and tenant_id first; every time is
 * an offset from now, so the data looks fresh on each start. The steps depend on their order: the
 * visitor loop runs after the translated conversation and its visitor are added, and channels
 * exist before Message posts into them. Walk gives each visitor a three-page browsing history that
 * ends at a chosen time.
 */
using System.Text;
using System.Text.Json.Nodes;
using BelvoLor.Client.Realtime;
using static BelvoLor.Client.Demo.DemoData;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Was DemoData nicht mitbringt, legt der Server beim Start selbst an: ein paar Einträge je
/// Bereich, genug, dass jede Ansicht etwas zeigt. Alle Zeiten sind Abstände zu jetzt.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>
    /// These ids are used for availability and channel membership. UserRef and Mentions look each
    /// member up in _accounts with First, so accounts with these ids must exist by the time
    /// messages are seeded.
    /// </summary>
    private const string KaiId = "9c8b7a6f-5e4d-4c3b-2a1f-0e9d8c7b6a5f";
    private const string LenaId = "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d";

    /// <summary>The visitor the traffic simulation lets arrive and leave.</summary>
    private const string ArrivingVisitorId = "v-1010";

    private DateTimeOffset _deletionScheduledAt;

    private void Seed(DateTimeOffset now)
    {
        _deletionScheduledAt = now.AddDays(14);
        _availability[KaiId] = "busy";
        _availability[LenaId] = "offline";

        // Fields are set in the order given, so a later field overwrites an earlier one with the
        // same key. A null value is stored as JSON null, so optional fields such as visitor_id or
        // assigned_user_id are present either way.
        JsonObject Item(string tenant, string id, params (string Key, JsonNode? Value)[] fields)
        {
            var item = new JsonObject { ["id"] = id, ["tenant_id"] = tenant };
            foreach (var (key, value) in fields)
            {
                item[key] = value;
            }

            return item;
        }

        // Each member becomes an object with a user_id. Called with no ids, this gives an empty
        // array, as for Vertrieb.
        JsonArray Users(params string[] ids) => new([.. ids.Select(id => new JsonObject { ["user_id"] = id })]);
        _departments.AddRange(
        [
            Item(TenantMuster, "d-1", ("name", "Support"), ("members", Users(AgentId, ColleagueId))),
            Item(TenantMuster, "d-2", ("name", "Buchhaltung"), ("members", Users(KaiId))),
            Item(TenantMuster, "d-3", ("name", "Vertrieb"), ("members", Users())),
            Item(TenantBeispiel, "d-4", ("name", "Support"), ("members", Users(AgentId))),
        ]);

        // Every canned answer is marked with locale de.
        JsonObject Canned(string tenant, string id, string title, string category, string shortcut, string content) =>
            Item(tenant, id, ("title", title), ("category", category), ("locale", "de"), ("shortcut", shortcut), ("content", content));
        _canned.AddRange(
        [
            Canned(TenantMuster, "cr-1", "Begrüßung", "Allgemein", "hallo", "Hallo und danke für Ihre Nachricht! Wie kann ich Ihnen helfen?"),
            Canned(TenantMuster, "cr-2", "Rechnung prüfen", "Buchhaltung", "rechnung", "Ich prüfe Ihre Rechnung und melde mich in Kürze mit einer Klärung."),
            Canned(TenantMuster, "cr-3", "Versandzeiten", "Versand", "versand", "Innerhalb Deutschlands dauert der Versand 1–3 Werktage, nach Österreich 3–5 Werktage."),
            Canned(TenantMuster, "cr-4", "Verabschiedung", "Allgemein", "tschuess", "Gern geschehen! Ich wünsche Ihnen einen schönen Tag."),
            Canned(TenantBeispiel, "cr-5", "Störung bekannt", "Technik", "stoerung", "Die Störung ist bekannt, unser Team arbeitet mit Hochdruck an der Behebung."),
        ]);

        // Every seeded article is published and visible in the portal, and its url is built from
        // its id.
        JsonObject Article(string tenant, string id, string title, string subtitle, string content) =>
            Item(tenant, id, ("title", title), ("subtitle", subtitle), ("content", content), ("is_published", true),
                ("is_portal_visible", true), ("status", "published"), ("url", $"https://hilfe.demo.invalid/artikel/{id}"));
        // Content is HTML; MatchArticles strips the tags with PlainText before matching. Only kb-5
        // belongs to the second tenant.
        _articles.AddRange(
        [
            Article(TenantMuster, "kb-1", "Doppelte Abbuchung auf der Rechnung",
                "Doppelte Abbuchungen erstatten wir innerhalb von 5 Werktagen automatisch zurück.",
                "<p>Wurde ein Betrag <b>doppelt abgebucht</b>, prüft die Buchhaltung die Rechnung und erstattet den Betrag innerhalb von 5 Werktagen.</p>"),
            Article(TenantMuster, "kb-2", "Rückerstattung: Ablauf und Fristen",
                "Rückerstattungen werden nach Freigabe innerhalb von 14 Tagen überwiesen.",
                "<p>Nach der Freigabe einer Rückerstattung überweisen wir den Betrag innerhalb von <b>14 Tagen</b> auf das ursprüngliche Konto.</p>"),
            Article(TenantMuster, "kb-3", "Versand nach Österreich",
                "Der Versand nach Österreich dauert 3–5 Werktage.",
                "<p>Bestellungen nach Österreich versenden wir mit DHL; die Lieferung dauert <b>3–5 Werktage</b>.</p>"),
            Article(TenantMuster, "kb-4", "Passwort zurücksetzen",
                "Der Link zum Zurücksetzen ist 30 Minuten gültig.",
                "<p>Über „Passwort vergessen“ senden wir einen Link, der <b>30 Minuten</b> gültig ist.</p>"),
            Article(TenantBeispiel, "kb-5", "Störungen im Kundenportal",
                "Aktuelle Störungen stehen auf der Statusseite.",
                "<p>Bei einem Fehler 500 im Kundenportal hilft meist ein erneutes Anmelden; bekannte Störungen stehen auf der Statusseite.</p>"),
        ]);

        JsonObject Snippet(string tenant, string id, string question, string answer) =>
            Item(tenant, id, ("question", question), ("answer", answer), ("is_active", true));
        _snippets.AddRange(
        [
            Snippet(TenantMuster, "sn-1", "Wie lange dauert eine Rückerstattung?", "<p>Nach Freigabe bis zu <b>14 Tage</b>.</p>"),
            Snippet(TenantMuster, "sn-2", "Kann ich die Lieferadresse ändern?", "<p>Ja, solange die Bestellung noch nicht versandt ist.</p>"),
            Snippet(TenantMuster, "sn-3", "Welche Zahlungsarten gibt es?", "<p>Rechnung, Lastschrift, Kreditkarte und PayPal.</p>"),
            Snippet(TenantBeispiel, "sn-4", "Wo sehe ich Störungen?", "<p>Auf der Statusseite des Kundenportals.</p>"),
        ]);

        // last_activity_at lies daysAgo days back, and created_at another thirty days earlier:
        // daysAgo 6 gives 6 and 36 days. company_data is null whenever company is null.
        JsonObject Contact(string tenant, string id, string name, string email, string? visitorId, string type, int score,
            string? company, int daysAgo, params string[] tags) =>
            Item(tenant, id, ("name", name), ("email", email), ("visitor_id", visitorId), ("type", type), ("score", score),
                ("company", company), ("company_data", company is null ? null : new JsonObject { ["name"] = company }),
                ("tags", new JsonArray([.. tags])), ("created_at", now.AddDays(-daysAgo - 30)),
                ("last_activity_at", now.AddDays(-daysAgo)));
        // visitor_id ties a contact to a visitor; the lead has none.
        _contacts.AddRange(
        [
            Contact(TenantMuster, "ct-1", "Martina Keller", "martina.keller@example.com", "v-1001", "customer", 72, "Keller Design", 0, "premium"),
            Contact(TenantMuster, "ct-2", "Heike Brandes", "h.brandes@example.com", "v-1007", "customer", 55, null, 0),
            Contact(TenantMuster, "ct-3", "Thomas Brandt", "t.brandt@example.org", "v-1003", "customer", 88, "Brandt & Söhne", 0, "premium", "partner"),
            Contact(TenantMuster, "ct-4", "Klaus Meier", "k.meier@example.com", null, "lead", 34, "Meier Logistik", 6),
            Contact(TenantBeispiel, "ct-5", "Petra Lang", "p.lang@example.net", "v-2001", "customer", 61, "Lang IT", 0),
        ]);

        // updated_at lies hoursAgo hours back, and created_at a day before that: hoursAgo 96 gives
        // 96 and 120 hours. A null assignee leaves the ticket unassigned.
        JsonObject SeedTicket(string tenant, string id, string subject, string status, string priority, string description,
            string contactName, string contactEmail, string? assignee, int hoursAgo) =>
            Item(tenant, id, ("subject", subject), ("status", status), ("priority", priority), ("description", description),
                ("contact", new JsonObject { ["name"] = contactName, ["email"] = contactEmail }), ("assigned_user_id", assignee),
                ("created_at", now.AddHours(-hoursAgo - 24)), ("updated_at", now.AddHours(-hoursAgo)));
        _tickets.AddRange(
        [
            SeedTicket(TenantMuster, "t-1", "Doppelte Abbuchung RE-2026-0815", "open", "high",
                "Der Rechnungsbetrag wurde zweimal abgebucht.", "Martina Keller", "martina.keller@example.com", AgentId, 1),
            SeedTicket(TenantMuster, "t-2", "Sammelbestellung nach Österreich", "pending", "normal",
                "Angebot für 40 Stück mit Lieferung nach Wien.", "Klaus Meier", "k.meier@example.com", ColleagueId, 5),
            SeedTicket(TenantMuster, "t-3", "Gutscheincode abgelaufen", "resolved", "low",
                "Neuer Code wurde erstellt.", "Jan Wolff", "jan.wolff@example.com", AgentId, 96),
            SeedTicket(TenantBeispiel, "t-4", "Fehler 500 im Kundenportal", "open", "urgent",
                "Das Portal meldet seit heute Morgen einen Fehler 500.", "Petra Lang", "p.lang@example.net", null, 0),
        ]);
        // One internal and one public comment on t-1, two hours and one hour old.
        _ticketComments.AddRange(
        [
            new JsonObject { ["id"] = "cm-1", ["ticket_id"] = "t-1", ["content"] = "Buchhaltung ist informiert.", ["is_internal"] = true, ["user"] = PersonJson(AgentId), ["created_at"] = now.AddHours(-2) },
            new JsonObject { ["id"] = "cm-2", ["ticket_id"] = "t-1", ["content"] = "Wir erstatten den doppelten Betrag in den nächsten Tagen.", ["is_internal"] = false, ["user"] = PersonJson(AgentId), ["created_at"] = now.AddHours(-1) },
        ]);

        // A French-speaking visitor whose messages carry stored translations, so single messages can
        // be read in translation or in the original: the demo has no translation engine of its own.
        var french = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000010", TenantId = TenantMuster, Status = "assigned", Priority = "normal",
            Subject = "Livraison en France", AssignedUserId = AgentId, VisitorId = "v-1011", VisitorName = "Camille Martin",
            VisitorPresence = "online", AiDisabledAt = now.AddMinutes(-30), TranslationEnabled = true, TranslationDetectedSource = "fr",
        };
        // Each message records fr as its language and carries ready-made German and English texts.
        JsonObject Translated(string de, string en) =>
            new() { ["language_code"] = "fr", ["translations"] = new JsonObject { ["de"] = de, ["en"] = en } };
        // Both messages come before AiDisabledAt, which lies thirty minutes back, by two minutes
        // and one minute.
        french.Messages.Add(new DemoMessage(MessageId(french.Id, 1), now.AddMinutes(-32), "visitor", "v-1011", "Camille Martin",
            "Bonjour, livrez-vous aussi en France ?", "text",
            Translated("Hallo, liefern Sie auch nach Frankreich?", "Hello, do you also deliver to France?")));
        french.Messages.Add(new DemoMessage(MessageId(french.Id, 2), now.AddMinutes(-31), "visitor", "v-1011", "Camille Martin",
            "Et combien de temps faut-il ?", "text", Translated("Und wie lange dauert das?", "And how long does it take?")));
        // The conversation is added before the visitor loop, and its visitor is added right here
        // with a language and a referrer, so the loop finds that visitor and skips it.
        _conversations.Add(french);
        _visitors.Add(new DemoVisitor
        {
            Id = french.VisitorId, TenantId = TenantMuster, Name = french.VisitorName, Language = "fr", Presence = "online",
            FirstSeenAt = now.AddDays(-2), Pages = Walk(TenantMuster, now, "Versand"), Referrer = "google.fr",
        });

        // Every visitor of a sample conversation browses the shop; Jonas comes and goes with the traffic.
        foreach (var conversation in _conversations)
        {
            // A visitor with several conversations is therefore added only once.
            if (_visitors.Any(v => v.Id == conversation.VisitorId))
            {
                continue;
            }

            // The visit ends at the conversation's last message time, or at now when LastMessageAt
            // returns null. The first visit is set twenty days before it, and a known email gives
            // three sessions instead of one.
            var seen = LastMessageAt(conversation) ?? now;
            _visitors.Add(new DemoVisitor
            {
                Id = conversation.VisitorId,
                TenantId = conversation.TenantId,
                Name = conversation.VisitorName,
                Email = conversation.VisitorEmail,
                Presence = conversation.VisitorPresence ?? "offline",
                FirstSeenAt = seen.AddDays(-20),
                Sessions = conversation.VisitorEmail is null ? 1 : 3,
                Pages = Walk(conversation.TenantId, seen, conversation.Subject ?? "Hilfe"),
            });
        }

        // Added last and offline; this visitor's history ends three days back on the Preise page.
        _visitors.Add(new DemoVisitor
        {
            Id = ArrivingVisitorId,
            TenantId = TenantMuster,
            Name = "Jonas Weber",
            Presence = "offline",
            FirstSeenAt = now.AddDays(-3),
            Pages = Walk(TenantMuster, now.AddDays(-3), "Preise"),
            Referrer = "newsletter.muster.example",
        });

        // Unlike PostTeamMessage, this neither publishes nor notifies, and it numbers ids by
        // position: the third message in tc-general gets tc-general-m3. Calls must go oldest first
        // per channel, because Messages is kept in that order, and the sender must already be a
        // member, or the Members indexer throws.
        JsonObject Message(string channelId, string sender, int minutesAgo, string content, string? conversationId = null)
        {
            var channel = _channels.First(ch => ch.Id == channelId);
            var message = new JsonObject
            {
                ["id"] = $"{channelId}-m{channel.Messages.Count + 1}",
                ["channel_id"] = channelId,
                ["sender"] = UserRef(sender),
                ["sender_id"] = sender,
                ["content"] = content,
                ["content_type"] = "text",
                ["conversation_id"] = conversationId,
                ["mentions"] = new JsonArray([.. Mentions(channel, content)]),
                ["attachments"] = new JsonArray(),
                ["created_at"] = now.AddMinutes(-minutesAgo),
            };
            channel.Messages.Add(message);
            // The marker also covers earlier messages. The agent's marker ends at 185 minutes
            // back, so the message at 190 counts as read and the one by KaiId at 170 as unread,
            // which gives one unread message. LenaId never posts, keeps a null marker and sees all
            // three as unread.
            channel.Members[sender].LastReadAt = now.AddMinutes(-minutesAgo);
            return message;
        }

        // Only a group's creator becomes owner; in a direct channel both people are plain members.
        // Everyone joins thirty days back without a read marker.
        void SeedChannel(string tenant, string id, string kind, string? name, string owner, params string[] members)
        {
            var channel = new DemoChannel { Id = id, TenantId = tenant, Kind = kind, Name = name, CreatedBy = owner, CreatedAt = now.AddDays(-30) };
            channel.Members[owner] = new DemoChannelMember(kind == "group" ? "owner" : "member", now.AddDays(-30));
            foreach (var member in members)
            {
                channel.Members[member] = new DemoChannelMember("member", now.AddDays(-30));
            }

            _channels.Add(channel);
        }

        // The channels must exist before the messages below, since Message looks them up with
        // First.
        SeedChannel(TenantMuster, "tc-general", "group", "Allgemein", ColleagueId, AgentId, KaiId, LenaId);
        SeedChannel(TenantMuster, "tc-support", "group", "Support-Team", AgentId, ColleagueId);
        SeedChannel(TenantMuster, "tc-direct-tom", "direct", null, ColleagueId, AgentId);
        SeedChannel(TenantBeispiel, "tc-beispiel", "group", "Allgemein", AgentId);
        Message("tc-general", ColleagueId, 190, "Guten Morgen zusammen! Das Teammeeting ist heute um 15 Uhr.");
        Message("tc-general", AgentId, 185, "Danke, ich bin dabei.");
        Message("tc-general", KaiId, 170, "Ich auch – ich bringe die Zahlen zum Quartal mit.");
        Message("tc-direct-tom", ColleagueId, 62, "Hast du kurz Zeit für die Sammelbestellung?");
        Message("tc-direct-tom", AgentId, 60, "Ja, gleich nach dem Gespräch.");
        // Kept so its text can serve as the body of the team-message notification below. Mentions
        // resolves the @-name against the tc-support members, and the message links a sample
        // conversation.
        var mention = Message("tc-support", ColleagueId, 5, "@Julia kannst du dir die Rechnungsfrage von Frau Keller ansehen?",
            "c0a80001-0000-4000-8000-000000000001");
        Message("tc-beispiel", AgentId, 30, "Bitte die Störung im Kundenportal im Blick behalten.");

        // Every seeded notification goes to AgentId in TenantMuster and starts unread.
        // metadata.mention is the string "true" exactly when a channel id is given.
        void SeedNotification(string kind, string title, string body, int minutesAgo, string? conversationId, string? channelId = null) =>
            _notifications.Add(Item(TenantMuster, NewId(), ("user_id", AgentId), ("event", kind), ("title", title), ("body", body),
                ("conversation_id", conversationId),
                ("metadata", new JsonObject { ["channel_id"] = channelId, ["mention"] = channelId is null ? "false" : "true" }),
                ("created_at", now.AddMinutes(-minutesAgo)), ("is_read", false)));
        // A handoff notification six minutes old that points at a sample conversation.
        SeedNotification(NotificationKinds.HandoffReceived, "Rückerstattung", "Heike Brandes wartet auf eine Person aus dem Support.", 6,
            "c0a80001-0000-4000-8000-000000000007");
        // Same age and text as the mention message, with tc-support as its channel.
        SeedNotification(NotificationKinds.TeamMessageEvent, "Tom Richter", Text(mention, "content")!, 5, null, "tc-support");

        // The file of the first sample conversation holds a one-page PDF.
        const string page = "BT /F1 18 Tf 72 760 Td (Rechnung RE-2026-0815) Tj ET";
        // The Length entry is taken from page.Length, so it stays equal to the content stream if
        // the text changes. ASCII gives one byte per character, so pdf.Length is the file size
        // stored below.
        var pdf = Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj\n" +
            $"4 0 obj<</Length {page.Length}>>stream\n{page}\nendstream endobj\n" +
            "5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
        // Bytes is set, which SendTeamMessage requires before it accepts a file as an attachment.
        _files["f-1"] = new DemoFile("f-1", TenantMuster, "rechnung-0815.pdf", "application/pdf", pdf.Length, "v-1001") { Bytes = pdf };
    }

    /// <summary>A short walk through the tenant's shop that ends, at the given time, on the page about the subject.</summary>
    private static List<(string Url, string Title, DateTimeOffset At)> Walk(string tenantId, DateTimeOffset end, string subject)
    {
        // The three page views fall five minutes, three minutes and zero minutes before end.
        var start = end.AddMinutes(-5);
        // Any tenant other than TenantMuster gets the portal site.
        var site = tenantId == TenantMuster ? "https://www.muster.example" : "https://portal.beispiel.example";
        // The subject becomes the last path segment: lowercased, spaces turned into hyphens, then
        // escaped. For example, "Versand nach Österreich" becomes versand-nach-%C3%B6sterreich.
        return
        [
            ($"{site}/", "Startseite", start),
            ($"{site}/hilfe", "Hilfe & Kontakt", start.AddMinutes(2)),
            ($"{site}/hilfe/{Uri.EscapeDataString(subject.ToLowerInvariant().Replace(' ', '-'))}", subject, start.AddMinutes(5)),
        ];
    }
}
