/*
 * Gives the demo server its knowledge-base search, snippet list and copilot, all from in-memory
 * lists and plain string matching. Search and suggestions share MatchArticles, which scores a
 * tenant's articles by how many query words occur in the title, subtitle and tag-free content.
 * Each suggestion is stored under a new id so CopilotFeedback can later record the agent's action
 * on it. Summary, sentiment and draft improvement work only on what they are given and keep no
 * state.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Wissensdatenbank und Copilot des Demo-Servers. Der Copilot arbeitet nur mit dem, was die
/// Konversation und die Artikel hergeben.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>
    /// Matched as case-insensitive substrings, so the stem "beschwer" also catches longer forms.
    /// Each word counts at most once per message, however often it occurs.
    /// </summary>
    private static readonly string[] NegativeWords =
        ["leider", "fehler", "warte", "doppelt", "dringend", "funktioniert nicht", "nicht akzeptiert", "ärger", "beschwer"];

    private static readonly string[] PositiveWords = ["danke", "geklappt", "super", "prima", "perfekt", "freue"];

    private readonly List<JsonObject> _articles = [];
    private readonly List<JsonObject> _snippets = [];
    private readonly List<JsonObject> _canned = [];
    private readonly List<JsonObject> _departments = [];

    /// <summary>Per suggestion id its text, and once the agent answers, the feedback.</summary>
    private readonly Dictionary<string, JsonObject> _suggestions = [];

    /// <summary>
    /// Tags become spaces, so words on either side of a tag stay apart; null gives an empty string.
    /// </summary>
    private static string PlainText(string? html) => Regex.Replace(html ?? string.Empty, "<[^>]+>", " ");

    /// <summary>Articles that hold every word of the query, best title matches first.</summary>
    private IEnumerable<JsonObject> MatchArticles(string tenantId, IEnumerable<string> words, bool all) =>
        _articles.Where(a => Text(a, "tenant_id") == tenantId)
            .Select(a => (Article: a, Text: $"{Text(a, "title")} {Text(a, "subtitle")} {PlainText(Text(a, "content"))}"))
            .Select(a => (a.Article, Hits: words.Count(w => a.Text.Contains(w, StringComparison.OrdinalIgnoreCase))))
            .Where(a => all ? a.Hits == words.Count() : a.Hits > 0)
            .OrderByDescending(a => a.Hits)
            .Select(a => a.Article);

    private JsonObject SearchKnowledge(Call c)
    {
        var words = (c.Arg("q") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A missing or unreadable limit means 10, and any value is clamped to 1–10: limit=50 gives
        // 10 and limit=0 gives 1.
        var limit = Math.Clamp(int.TryParse(c.Arg("limit"), out var l) ? l : 10, 1, 10);
        // An empty query returns no articles without matching, since with zero words every article
        // would satisfy Hits == 0.
        IEnumerable<JsonNode> hits = words.Length == 0 ? [] : MatchArticles(c.TenantId, words, all: true).Take(limit).Select(a => new JsonObject
        {
            ["id"] = Id(a),
            ["title"] = Text(a, "title"),
            ["subtitle"] = Text(a, "subtitle"),
            ["url"] = Text(a, "url"),
        });
        return new JsonObject { ["results"] = new JsonObject { ["articles"] = new JsonArray([.. hits]) } };
    }

    private JsonObject Snippets(Call c)
    {
        var list = InTenant(_snippets, c).ToList();
        var paging = c.Paging(200, 200);
        return new JsonObject { ["snippets"] = Page(list, paging), ["total"] = list.Count, ["page"] = paging.Page };
    }

    /// <summary>
    /// Answers the visitor's last message from the best matching article, named as the source;
    /// without one it asks the visitor for the detail it needs.
    /// </summary>
    private JsonObject Suggest(DemoConversation conversation)
    {
        // Only the latest visitor text message is answered. With none, no word matches and the
        // reply asks for details.
        var question = conversation.Messages.LastOrDefault(m => m.SenderType == "visitor" && m.ContentType == "text")?.Content ?? string.Empty;
        // Only words of five or more word characters count. "Mir wurde doppelt abgebucht" yields
        // wurde, doppelt and abgebucht, all of which occur in kb-1, so kb-1 wins with three hits.
        var words = Regex.Matches(question, @"\w{5,}").Select(m => m.Value).ToList();
        // One matching word is enough here; articles with equal hits keep the order of _articles.
        var article = MatchArticles(conversation.TenantId, words, all: false).FirstOrDefault();
        var greeting = conversation.VisitorName is { } name ? $"Hallo {name.Split(' ')[0]}, " : "Hallo, ";
        var text = article is null
            ? greeting + "vielen Dank für Ihre Nachricht. Können Sie mir dazu noch etwas mehr Details nennen?"
            : greeting + $"danke für Ihre Geduld. {Text(article, "subtitle")} Mehr dazu: {Text(article, "url")}";
        var id = NewId();
        // Stored so that CopilotFeedback can find the suggestion by the id returned below.
        _suggestions[id] = new JsonObject { ["conversation_id"] = conversation.Id, ["text"] = text };
        return new JsonObject
        {
            ["suggestion"] = text,
            ["suggestion_id"] = id,
            ["sources"] = article is null
                ? new JsonArray()
                : new JsonArray(new JsonObject { ["type"] = "article", ["id"] = Id(article), ["title"] = Text(article, "title"), ["confidence"] = "medium" }),
        };
    }

    private static JsonObject Summarize(DemoConversation conversation)
    {
        var visitorMessages = conversation.Messages.Where(m => m.SenderType == "visitor" && m.ContentType == "text").ToList();
        var summary = $"{conversation.VisitorName ?? "Ein Besucher"} schreibt zu „{conversation.Subject ?? "ohne Betreff"}“";
        summary += visitorMessages.Count > 0 ? $": {visitorMessages[0].Content}" : ".";
        // The last message is quoted as well only when there are two or more, so a single message
        // is not repeated.
        if (visitorMessages.Count > 1)
        {
            summary += $" Zuletzt: {visitorMessages[^1].Content}";
        }

        return new JsonObject { ["summary"] = summary + $" ({conversation.Messages.Count} Nachrichten, Status {conversation.Status})." };
    }

    /// <summary>Counts the charged words of the visitor's messages; the later messages weigh double.</summary>
    private static JsonObject Sentiment(DemoConversation conversation)
    {
        var visitorMessages = conversation.Messages.Where(m => m.SenderType == "visitor").ToList();
        // Messages from index Count / 2 on weigh double. Two messages, "leider doppelt" and then
        // "danke, geklappt", give 1 × (−2) + 2 × 2 = 2, which is positive. Every visitor message
        // counts here, whatever its content type.
        var score = visitorMessages.Select((m, i) => (i >= visitorMessages.Count / 2 ? 2 : 1) *
            (PositiveWords.Count(w => m.Content.Contains(w, StringComparison.OrdinalIgnoreCase))
             - NegativeWords.Count(w => m.Content.Contains(w, StringComparison.OrdinalIgnoreCase)))).Sum();
        return new JsonObject { ["sentiment"] = score > 0 ? "positive" : score < 0 ? "negative" : "neutral" };
    }

    /// <summary>Tidies the draft (spaces, capital, closing mark) and shapes it to the tone.</summary>
    private static JsonObject Improve(Call c)
    {
        var draft = Regex.Replace(c.Required("draft"), @"\s+", " ").Trim();
        draft = char.ToUpperInvariant(draft[0]) + draft[1..];
        if (c.Text("tone") == "concise")
        {
            // Keeps the first sentence. The mark must be followed by whitespace or the end, so
            // "1.5" is not cut, and a draft without any mark stays whole.
            draft = Regex.Match(draft, @"^.*?[.!?](?=\s|$)").Value is { Length: > 0 } first ? first : draft;
        }

        if (!".!?".Contains(draft[^1]))
        {
            draft += ".";
        }

        // Formal lowers the first letter again so it follows "Guten Tag,". Any other or missing
        // tone returns the tidied draft unchanged.
        return new JsonObject
        {
            ["improved"] = c.Text("tone") switch
            {
                "formal" => $"Guten Tag, {char.ToLowerInvariant(draft[0])}{draft[1..]} Mit freundlichen Grüßen",
                "friendly" => $"Hallo! {draft} Melden Sie sich gern jederzeit wieder. 😊",
                _ => draft,
            },
        };
    }

    private JsonObject? CopilotFeedback(Call c, string suggestionId)
    {
        var suggestion = _suggestions.GetValueOrDefault(suggestionId) ?? throw NotFound();
        var action = c.Required("action");
        // The throw sits in the assigned value, so an unknown action fails before anything is
        // written to the suggestion.
        suggestion["action"] = action is "accepted" or "edited" or "dismissed" ? action : throw Invalid("Unknown action.", "action");
        // A missing final_text is stored as null.
        suggestion["final_text"] = c.Text("final_text");
        return null;
    }
}
