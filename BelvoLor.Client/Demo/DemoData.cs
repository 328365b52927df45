/*
 * Builds the demo backend's fixed seed data: four accounts and nine conversations across two
 * tenants, all with hard-coded ids that other demo code can reach through the public constants.
 * CreateConversations takes the current time and places every timestamp relative to it, so the
 * inbox looks equally fresh whenever it is seeded. Every message goes through Add, which derives
 * the message id from the conversation id and the message's position, so ids depend on the order
 * of the Add calls rather than on createdAt. Each call builds new objects, so changes to one
 * result never show up in another.
 */
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Demo;

/// <summary>Geteilte Kennungen des Demo-Servers und der vorgefertigten Accounts.</summary>
internal static class DemoData
{
    /// <summary>
    /// The agent account. Conversations 4, 5, 7 and 9 are assigned to this id, and the agent's
    /// messages in them use it as sender id.
    /// </summary>
    public const string AgentId = "4b1f6c2a-8d3e-4f5a-9b7c-1e2d3f4a5b6c";
    /// <summary>
    /// Assignee and sender of conversation 6. This account has a membership only in TenantMuster.
    /// </summary>
    public const string ColleagueId = "5d6e7f80-9a1b-4c2d-8e3f-4a5b6c7d8e9f";
    public const string TenantMuster = "7a8b9c0d-1e2f-4a3b-8c4d-5e6f7a8b9c0d";
    /// <summary>
    /// Only conversation 8 belongs to this tenant, and only the agent account has a membership in
    /// it.
    /// </summary>
    public const string TenantBeispiel = "0f1e2d3c-4b5a-4968-8776-5a4b3c2d1e0f";

    /// <summary>
    /// Four accounts, each covering one login case: the agent with memberships in both tenants, a
    /// colleague in one tenant, an account with TwoFactorEnabled, and one with DeletionScheduled
    /// that leaves HasPassword unset. Every entry uses the same value for Id and Uuid, and the
    /// membership ids m-1 to m-5 are unique across all accounts.
    /// </summary>
    public static List<DemoAccount> CreateAccounts() =>
    [
        new DemoAccount
        {
            Id = AgentId,
            Uuid = AgentId,
            Email = "agent@demo.example",
            FirstName = "Julia",
            LastName = "Berger",
            HasPassword = true,
            Memberships =
            [
                new DemoMembership("m-1", TenantMuster, "Muster GmbH", "r-agent", "agent", "Agent", "full"),
                new DemoMembership("m-2", TenantBeispiel, "Beispiel AG", "r-agent", "agent", "Agent", "lite"),
            ],
        },
        new DemoAccount
        {
            Id = ColleagueId,
            Uuid = ColleagueId,
            Email = "tom@demo.example",
            FirstName = "Tom",
            LastName = "Richter",
            HasPassword = true,
            Memberships =
            [
                new DemoMembership("m-5", TenantMuster, "Muster GmbH", "r-agent", "agent", "Agent", "full"),
            ],
        },
        new DemoAccount
        {
            Id = "9c8b7a6f-5e4d-4c3b-2a1f-0e9d8c7b6a5f",
            Uuid = "9c8b7a6f-5e4d-4c3b-2a1f-0e9d8c7b6a5f",
            Email = "2fa@demo.example",
            FirstName = "Kai",
            LastName = "Sommer",
            HasPassword = true,
            TwoFactorEnabled = true,
            Memberships =
            [
                new DemoMembership("m-3", TenantMuster, "Muster GmbH", "r-manager", "manager", "Manager", "full"),
            ],
        },
        new DemoAccount
        {
            Id = "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d",
            Uuid = "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d",
            Email = "loeschung@demo.example",
            FirstName = "Lena",
            LastName = "Vogt",
            DeletionScheduled = true,
            Memberships =
            [
                new DemoMembership("m-4", TenantMuster, "Muster GmbH", "r-agent", "agent", "Agent", "full"),
            ],
        },
    ];

    /// <summary>
    /// Returns nine conversations whose times are offsets from now. For example, with now at 12:00,
    /// the first handoff's messages run from 11:51 to 11:56 and its HandoffAt is 11:56. The
    /// assigned, pending and closed conversations set AiDisabledAt to the time of their first
    /// message. Conversations are appended in the order they are built, except open2, which goes
    /// last.
    /// </summary>
    public static List<DemoConversation> CreateConversations(DateTimeOffset now)
    {
        var conversations = new List<DemoConversation>();

        // 1 – frischer Handoff vom Bot, Besucher online, Datei im Anhang
        var handoff1 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000001",
            TenantId = TenantMuster,
            Status = "handoff",
            Priority = "high",
            Subject = "Frage zur Rechnung",
            VisitorId = "v-1001",
            VisitorName = "Martina Keller",
            VisitorEmail = "martina.keller@example.com",
            VisitorPresence = "online",
            HandoffAt = now.AddMinutes(-4),
            UnreadCount = 3,
        };
        // Numbering starts at 100. For this Id, MessageId(Id, 100) gives
        // c0a80001-0000-4000-8000-000000010100, and each further Add raises the number by one.
        Add(handoff1, now.AddMinutes(-9), "visitor", "v-1001", "Martina Keller",
            "Hallo, ich habe eine Frage zu meiner letzten Rechnung.");
        Add(handoff1, now.AddMinutes(-9), "bot", null, null,
            "Gerne helfe ich Ihnen! Um welche Rechnungsnummer geht es?");
        Add(handoff1, now.AddMinutes(-7), "visitor", "v-1001", "Martina Keller",
            "RE-2026-0815 – dort wurde ein Betrag doppelt abgebucht.");
        // A file message: the content repeats the filename, contentType is file, and the metadata
        // carries the file id, name, MIME type and size in bytes.
        Add(handoff1, now.AddMinutes(-6), "visitor", "v-1001", "Martina Keller", "rechnung-0815.pdf", "file",
            new JsonObject
            {
                ["file_id"] = "f-1",
                ["filename"] = "rechnung-0815.pdf",
                ["mime_type"] = "application/pdf",
                ["size"] = 48213,
            });
        // Both content and contentType are handoff_reason. The reason code and its readable detail
        // exist only in the metadata, and the timestamp equals HandoffAt.
        Add(handoff1, now.AddMinutes(-4), "system", null, null, "handoff_reason",
            "handoff_reason",
            new JsonObject { ["reason"] = "billing_dispute", ["detail"] = "Besucherin meldet eine doppelte Abbuchung." });
        // System message with content handoff_checking and null metadata, written at the same
        // minute as the reason.
        Add(handoff1, now.AddMinutes(-4), "system", null, null, "handoff_checking", "system", null);
        conversations.Add(handoff1);

        // 2 – dringender Handoff: Rückerstattung überfällig, kein Agent online
        var handoff2 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000007",
            TenantId = TenantMuster,
            Status = "handoff",
            Priority = "urgent",
            Subject = "Rückerstattung",
            VisitorId = "v-1007",
            VisitorName = "Heike Brandes",
            VisitorEmail = "h.brandes@example.com",
            VisitorPresence = "online",
            HandoffAt = now.AddMinutes(-6),
            AiDisabledAt = now.AddMinutes(-6),
            UnreadCount = 1,
        };
        Add(handoff2, now.AddMinutes(-8), "visitor", "v-1007", "Heike Brandes",
            "Ich warte seit drei Wochen auf meine Rückerstattung.");
        Add(handoff2, now.AddMinutes(-8), "bot", null, null,
            "Das tut mir leid. Ich verbinde Sie mit einer Person aus dem Support.");
        // Same pattern as conversation 1, but here AiDisabledAt equals the handoff time, and the
        // follow-up system message is handoff_no_agents_choice instead of handoff_checking.
        Add(handoff2, now.AddMinutes(-6), "system", null, null, "handoff_reason", "handoff_reason",
            new JsonObject { ["reason"] = "refund_overdue", ["detail"] = "Rückerstattung seit drei Wochen offen." });
        Add(handoff2, now.AddMinutes(-6), "system", null, null, "handoff_no_agents_choice", "system", null);
        conversations.Add(handoff2);

        // 3 – offen, noch nicht zugewiesen
        var open1 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000002",
            TenantId = TenantMuster,
            Status = "open",
            Priority = "normal",
            Subject = "Versand nach Österreich",
            VisitorId = "v-1002",
            VisitorPresence = "idle",
            UnreadCount = 1,
        };
        // The sender name is null, matching this conversation, which sets neither VisitorName nor
        // VisitorEmail.
        Add(open1, now.AddMinutes(-36), "visitor", "v-1002", null,
            "Wie lange dauert der Versand nach Österreich?");
        // Non-default content types: html here, and booking_card in the next message, whose
        // content is a plain text line.
        Add(open1, now.AddMinutes(-36), "bot", null, null,
            "<b>Versand</b> nach Österreich: 3–5 Werktage.", "html");
        Add(open1, now.AddMinutes(-35), "bot", null, null, "Rückruf am 15.09. um 10:00 Uhr", "booking_card");
        Add(open1, now.AddMinutes(-33), "visitor", "v-1002", null,
            "Ja bitte, es geht um eine Sammelbestellung.");
        conversations.Add(open1);

        // 4 – zugewiesen, laufendes Ticketgespräch
        var assigned1 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000003",
            TenantId = TenantMuster,
            Status = "assigned",
            Priority = "normal",
            Subject = "Passwort zurücksetzen",
            AssignedUserId = AgentId,
            VisitorId = "v-1003",
            VisitorName = "Thomas Brandt",
            VisitorEmail = "t.brandt@example.org",
            VisitorPresence = "offline",
            AiDisabledAt = now.AddHours(-3),
        };
        Add(assigned1, now.AddHours(-3), "visitor", "v-1003", "Thomas Brandt",
            "Der Link zum Zurücksetzen des Passworts funktioniert nicht.");
        Add(assigned1, now.AddHours(-3).AddMinutes(2), "agent", AgentId, "Julia Berger",
            "Das tut mir leid! Ich habe Ihnen soeben einen neuen Link geschickt. Er ist 30 Minuten gültig.");
        // An internal note: the sender type is note, while sender id and name are the agent's.
        Add(assigned1, now.AddHours(-3).AddMinutes(3), "note", AgentId, "Julia Berger",
            "Kunde ist Premium-Partner, bitte bevorzugt behandeln.");
        // This is 2h50m ago, after the reply at 2h58m and the note at 2h57m, so the messages stay
        // in chronological order.
        Add(assigned1, now.AddHours(-2).AddMinutes(-50), "visitor", "v-1003", "Thomas Brandt",
            "Jetzt hat es geklappt, vielen Dank!");
        conversations.Add(assigned1);

        // 5 – bereit (pending)
        var pending1 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000004",
            TenantId = TenantMuster,
            Status = "pending",
            Priority = "low",
            Subject = "Lieferadresse ändern",
            AssignedUserId = AgentId,
            VisitorId = "v-1004",
            VisitorName = "Sabine Roth",
            VisitorPresence = "offline",
            AiDisabledAt = now.AddDays(-1).AddHours(-2),
        };
        Add(pending1, now.AddDays(-1).AddHours(-2), "visitor", "v-1004", "Sabine Roth",
            "Kann ich die Lieferadresse meiner Bestellung noch ändern?");
        Add(pending1, now.AddDays(-1).AddHours(-2).AddMinutes(5), "agent", AgentId, "Julia Berger",
            "Ich habe beim Lager nachgefragt und melde mich, sobald ich eine Rückmeldung habe.");
        conversations.Add(pending1);

        // 6 – zugewiesen an einen Kollegen
        var assigned2 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000008",
            TenantId = TenantMuster,
            Status = "assigned",
            Priority = "normal",
            Subject = "Tarifwechsel",
            AssignedUserId = ColleagueId,
            VisitorId = "v-1008",
            VisitorName = "Georg Albers",
            VisitorPresence = "idle",
            AiDisabledAt = now.AddHours(-2),
        };
        Add(assigned2, now.AddHours(-2), "visitor", "v-1008", "Georg Albers",
            "Kann ich in den Jahrestarif wechseln?");
        // The colleague's id and name, so this conversation is visible as assigned to someone
        // other than the agent.
        Add(assigned2, now.AddHours(-2).AddMinutes(4), "agent", ColleagueId, "Tom Richter",
            "Ja, das geht jederzeit – ich schicke Ihnen die Details.");
        conversations.Add(assigned2);

        // 7 – geschlossen
        var closed1 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000005",
            TenantId = TenantMuster,
            Status = "closed",
            Priority = "normal",
            Subject = "Gutscheincode",
            AssignedUserId = AgentId,
            VisitorId = "v-1005",
            VisitorName = "Jan Wolff",
            VisitorPresence = "offline",
            AiDisabledAt = now.AddDays(-4),
            ClosedAt = now.AddDays(-4).AddMinutes(7),
        };
        Add(closed1, now.AddDays(-4), "visitor", "v-1005", "Jan Wolff",
            "Mein Gutscheincode wird nicht akzeptiert.");
        Add(closed1, now.AddDays(-4).AddMinutes(3), "agent", AgentId, "Julia Berger",
            "Der Code war abgelaufen – ich habe Ihnen einen neuen erstellt.");
        Add(closed1, now.AddDays(-4).AddMinutes(6), "visitor", "v-1005", "Jan Wolff", "Danke, hat geklappt!");
        // Same time as ClosedAt, at +7 minutes. The message has contentType system and no
        // metadata.
        Add(closed1, now.AddDays(-4).AddMinutes(7), "system", null, null, "Gespräch wurde geschlossen.", "system");
        conversations.Add(closed1);

        // 8 – offene Anfrage im zweiten Mandanten
        var open2 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000006",
            TenantId = TenantBeispiel,
            Status = "open",
            Priority = "urgent",
            Subject = "Ausfall im Kundenportal",
            VisitorId = "v-2001",
            VisitorName = "Petra Lang",
            VisitorEmail = "p.lang@example.net",
            VisitorPresence = "online",
            UnreadCount = 2,
        };
        // Belongs to TenantBeispiel and has no AssignedUserId. UnreadCount 2 matches its two
        // visitor messages.
        Add(open2, now.AddMinutes(-15), "visitor", "v-2001", "Petra Lang",
            "Unser Kundenportal zeigt seit 10 Minuten einen Fehler 500.");
        Add(open2, now.AddMinutes(-12), "visitor", "v-2001", "Petra Lang",
            "Können Sie das bitte dringend prüfen?");

        // 9 – geschlossen, älterer Vorgang desselben Besuchers wie in 4
        var closed2 = new DemoConversation
        {
            Id = "c0a80001-0000-4000-8000-000000000009",
            TenantId = TenantMuster,
            Status = "closed",
            Priority = "normal",
            Subject = "Rechnungsadresse ändern",
            AssignedUserId = AgentId,
            VisitorId = "v-1003",
            VisitorName = "Thomas Brandt",
            VisitorEmail = "t.brandt@example.org",
            VisitorPresence = "offline",
            AiDisabledAt = now.AddDays(-12),
            ClosedAt = now.AddDays(-12).AddMinutes(9),
        };
        // Uses the same VisitorId v-1003 and contact details as conversation 4, which gives that
        // visitor a closed conversation from twelve days earlier.
        Add(closed2, now.AddDays(-12), "visitor", "v-1003", "Thomas Brandt",
            "Wie ändere ich die Rechnungsadresse?");
        Add(closed2, now.AddDays(-12).AddMinutes(4), "agent", AgentId, "Julia Berger",
            "Das habe ich für Sie erledigt.");
        Add(closed2, now.AddDays(-12).AddMinutes(9), "system", null, null, "Gespräch wurde geschlossen.", "system");
        conversations.Add(closed2);
        // open2 was built before closed2 but is appended after it, so the list ends with closed2,
        // open2.
        conversations.Add(open2);

        return conversations;
    }

    /// <summary>
    /// Keeps the id's length. It drops the last 7 characters, appends the last 3, then 0 and the
    /// number padded to three digits. Example: for …-000000000007 and 101, the result is the first
    /// 29 characters + 007 + 0 + 101. The id needs at least 7 characters or the range throws, and
    /// numbers of 1000 or more add a digit.
    /// </summary>
    internal static string MessageId(string conversationId, int number) =>
        $"{conversationId[..^7]}{conversationId[^3..]}0{number:D3}";

    /// <summary>
    /// Appends one message whose number is Messages.Count + 100, so the first message of a
    /// conversation is number 100. Defaults are contentType text and no metadata.
    /// </summary>
    private static void Add(
        DemoConversation conversation,
        DateTimeOffset createdAt,
        string senderType,
        string? senderId,
        string? senderName,
        string content,
        string contentType = "text",
        JsonObject? metadata = null) =>
        conversation.Messages.Add(new DemoMessage(
            MessageId(conversation.Id, conversation.Messages.Count + 100),
            createdAt,
            senderType,
            senderId,
            senderName,
            content,
            contentType,
            metadata));
}
