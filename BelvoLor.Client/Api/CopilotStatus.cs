using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Api;

/// <summary>Whether the tenant's AI copilot is available.</summary>
/// <param name="IsEnabled">True when copilot is available; null when the field is absent.</param>
public sealed record CopilotStatus(bool? IsEnabled)
{
    /// <summary>
    /// The wire field is "available", not "enabled"; Bool's result passes through unchanged, so
    /// IsEnabled stays null rather than false when the field is absent.
    /// </summary>
    internal static CopilotStatus From(JsonElement body) =>
        new(JsonShapes.Bool(body, "available"));
}

/// <summary>A suggested reply.</summary>
public sealed record CopilotSuggestion(string? Id, string Text)
{
    /// <summary>Knowledge-article attributions behind the suggestion, when present.</summary>
    public IReadOnlyList<KnowledgeSource> Sources { get; init; } = [];

    /// <summary>
    /// Returns null when "suggestion" yields no text, even if an id or sources are present; the id
    /// itself is optional.
    /// </summary>
    internal static CopilotSuggestion? From(JsonElement body)
    {
        string? text = JsonShapes.Text(body, "suggestion");
        return text is null
            ? null
            : new CopilotSuggestion(JsonShapes.Text(body, "suggestion_id"), text)
            {
                Sources = KnowledgeSource.ListFrom(body),
            };
    }
}

/// <summary>A conversation summary.</summary>
public sealed record CopilotSummary(string Text)
{
    /// <summary>
    /// Returns null rather than an empty summary when "summary" yields no text; the sentiment and
    /// improvement readers below follow the same rule.
    /// </summary>
    internal static CopilotSummary? From(JsonElement body) =>
        JsonShapes.Text(body, "summary") is { } text ? new CopilotSummary(text) : null;
}
/// <summary>A sentiment classification.</summary>
public sealed record CopilotSentiment(string Label)
{
    internal static CopilotSentiment? From(JsonElement body) =>
        JsonShapes.Text(body, "sentiment") is { } label ? new CopilotSentiment(label) : null;
}

/// <summary>A rewrite that improves one drafted message.</summary>
public sealed record CopilotImprovement(string Text)
{
    internal static CopilotImprovement? From(JsonElement body) =>
        JsonShapes.Text(body, "improved") is { } text ? new CopilotImprovement(text) : null;
}
