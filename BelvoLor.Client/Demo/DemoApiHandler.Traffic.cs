using System.Text.Json.Nodes;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Simulierter Besucherverkehr: ein Takt, der abwechselnd einen Besucher tippen und schreiben,
/// einen Besucher die Website betreten oder verlassen, einen Besucher nach einem Menschen fragen
/// und Tom eine Kollegin im Team-Chat erwähnen lässt, und ein zweiter, in dem die KI einem
/// Besucher gestreamt antwortet.
/// </summary>
public sealed partial class DemoApiHandler
{
    private static readonly TimeSpan TrafficInterval = TimeSpan.FromSeconds(25);

    private static readonly string[] VisitorFollowUps =
    [
        "Sind Sie noch da?",
        "Ich habe gerade noch einmal nachgesehen – das Problem besteht weiterhin.",
        "Können Sie mir sagen, wie lange das ungefähr dauert?",
        "Vielen Dank schon einmal für Ihre Hilfe!",
    ];

    /// <summary>How often a visitor asks the AI again, and how fast its answer streams in.</summary>
    private static readonly TimeSpan AiReplyInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan AiWordInterval = TimeSpan.FromMilliseconds(250);

    private const string AiQuestion = "Können Sie mir noch einmal kurz helfen?";
    private const string AiAnswer = "Sehr gern! Beschreiben Sie mir kurz, worum es geht – ich helfe Ihnen sofort weiter.";

    private ITimer? _traffic;
    private ITimer? _aiTraffic;
    private int _trafficStep;
    private int _followUps;
    private DemoConversation? _typing;

    /// <summary>Starts the simulated visitor traffic once; later calls find the timer running.</summary>
    public void EnsureTrafficSimulation()
    {
        lock (_gate)
        {
            _traffic ??= Time.CreateTimer(_ => SimulateTraffic(), null, TrafficInterval, TrafficInterval);
            _aiTraffic ??= Time.CreateTimer(_ => _ = SimulateAiReplyAsync(), null, AiReplyInterval, AiReplyInterval);
        }
    }

    /// <summary>
    /// The visitor of the conversation the AI still answers that waited longest asks again; the AI
    /// answers in a stream to the conversation's room, word by word, and then as its message.
    /// </summary>
    private async Task SimulateAiReplyAsync()
    {
        DemoConversation? chat;
        lock (_gate)
        {
            chat = _conversations.Where(c => c.Status == "open" && c.AiDisabledAt is null && c.VisitorPresence != "offline").MinBy(LastMessageAt);
            if (chat is null)
            {
                return;
            }

            AddMessage(chat, "visitor", chat.VisitorId, chat.VisitorName, AiQuestion);
            chat.UnreadCount++;
        }

        var room = $"conversation:{chat.Id}";
        var words = AiAnswer.Split(' ');
        for (var count = 0; count <= words.Length; count++)
        {
            lock (_gate)
            {
                Publish(chat.TenantId, count == 0 ? "ai.stream.start" : "ai.stream.delta",
                    new JsonObject { ["conversation_id"] = chat.Id, ["content"] = string.Join(' ', words[..count]) }, room);
            }

            await Task.Delay(AiWordInterval, Time);
        }

        lock (_gate)
        {
            Publish(chat.TenantId, "ai.stream.end", new JsonObject { ["conversation_id"] = chat.Id }, room);
            AddMessage(chat, "bot", null, null, AiAnswer);
        }
    }

    /// <summary>
    /// One step per tick, in turn: the visitor of the handoff or assigned conversation that waited
    /// longest starts typing; the next tick it reads the agent's replies and sends what it typed,
    /// which the conversation's owner is told of; the third tick a visitor arrives on the site or
    /// leaves it; the fourth a visitor the AI still answers asks for a person, and every agent is
    /// told of the handoff; the fifth Tom mentions Julia in a team channel of both.
    /// </summary>
    private void SimulateTraffic()
    {
        lock (_gate)
        {
            switch (_trafficStep++ % 5)
            {
                case 0:
                    _typing = _conversations.Where(c => c.Status is "handoff" or "assigned" && c.VisitorPresence != "offline").MinBy(LastMessageAt);
                    if (_typing is { } typing)
                    {
                        Publish(typing.TenantId, "typing.start", new JsonObject
                        {
                            ["conversation_id"] = typing.Id,
                            ["sender_type"] = "visitor",
                            ["sender_id"] = typing.VisitorId,
                            ["preview"] = VisitorFollowUps[_followUps % VisitorFollowUps.Length],
                        }, $"conversation:{typing.Id}");
                    }

                    break;
                case 1 when _typing is { Status: "handoff" or "assigned" } conversation:
                    var read = conversation.Messages.Where(m => m.SenderType == "agent" && m.ReadAt is null).ToList();
                    read.ForEach(m => m.ReadAt = Now);
                    if (read.Count > 0)
                    {
                        Publish(conversation.TenantId, "message.read", new JsonObject
                        {
                            ["conversation_id"] = conversation.Id,
                            ["message_ids"] = new JsonArray([.. read.Select(m => m.Id)]),
                            ["read_at"] = Now,
                        }, $"conversation:{conversation.Id}");
                    }

                    var text = VisitorFollowUps[_followUps++ % VisitorFollowUps.Length];
                    AddMessage(conversation, "visitor", conversation.VisitorId, conversation.VisitorName, text);
                    conversation.UnreadCount++;
                    if (conversation.AssignedUserId is { } owner)
                    {
                        Notify(conversation.TenantId, owner, NotificationKinds.NewMessageInMyConversation,
                            conversation.VisitorName ?? "Besucher", text, conversation.Id);
                    }

                    break;
                case 2:
                    var visitor = _visitors.First(v => v.Id == ArrivingVisitorId);
                    if (visitor.Presence == "offline")
                    {
                        visitor.Presence = "online";
                        visitor.Sessions++;
                        visitor.SessionId = NewId();
                        visitor.Pages = Walk(visitor.TenantId, Now, "Preise");
                    }
                    else
                    {
                        visitor.Presence = "offline";
                    }

                    _conversations.Where(c => c.VisitorId == visitor.Id).ToList().ForEach(c => c.VisitorPresence = visitor.Presence);
                    Publish(visitor.TenantId, "visitor.presence.update", new JsonObject
                    {
                        ["visitor_id"] = visitor.Id,
                        ["status"] = visitor.Presence,
                        ["last_seen_at"] = Now,
                    });
                    break;
                case 3 when _conversations.FirstOrDefault(c => c.Status == "open" && c.AiDisabledAt is null && c.VisitorPresence != "offline") is { } asking:
                    AddMessage(asking, "visitor", asking.VisitorId, asking.VisitorName, "Kann ich bitte mit einem Menschen sprechen?");
                    asking.UnreadCount++;
                    asking.Status = "handoff";
                    asking.HandoffAt = Now;
                    AddCard(asking, ContentTypes.HandoffReason, new JsonObject { ["reason"] = "visitor_request" });
                    Publish(asking.TenantId, "ai.handoff", new JsonObject { ["conversation_id"] = asking.Id });
                    foreach (var (agent, _) in Members(asking.TenantId))
                    {
                        Notify(asking.TenantId, agent.Id, NotificationKinds.HandoffReceived, asking.Subject ?? "Konversation",
                            $"{asking.VisitorName ?? "Ein Besucher"} wartet auf eine Person aus dem Support.", asking.Id);
                    }

                    break;
                case 4 when _channels.FirstOrDefault(ch => ch.Kind == "group" && ch.Members.ContainsKey(DemoData.ColleagueId)
                        && ch.Members.ContainsKey(DemoData.AgentId)) is { } channel:
                    PostTeamMessage(channel, DemoData.ColleagueId, "@Julia kannst du bitte in die Übergaben schauen? Ich stecke gerade in einem Gespräch.");
                    break;
            }
        }
    }
}
