/*
 * Defines request records for copilot draft improvement and feedback, plus knowledge-source and
 * search-hit models, each built from a JSON response body by a static ListFrom. Both parsers walk
 * an array of entries, drop any entry missing its required fields, and return a materialized list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelvoLor.Client.Api;

internal sealed record CopilotImproveRequest(string Draft, string Tone);

internal sealed record CopilotFeedbackRequest(string Action, string FinalText);

public sealed record KnowledgeSource(string Type, string Id, string Title, string Confidence)
{
    internal static IReadOnlyList<KnowledgeSource> ListFrom(JsonElement? body)
    {
        // Returns an empty list when the body is null, is not a JSON object, or lacks a "sources"
        // array.
        if (body is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("sources", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return items.EnumerateArray()
            .Select(source => JsonShapes.Text(source, "id") is { } id && (JsonShapes.Text(source, "type") is { } type)
                ? new KnowledgeSource(type, id, JsonShapes.Text(source, "title") ?? string.Empty, JsonShapes.Text(source, "confidence"))
                : null)
            .OfType<KnowledgeSource>()
            .ToList();
    }
}

public sealed record KnowledgeSearchHit(string Id, string Title, string? Subtitle, string? Url)
{
    /// <summary>
    /// Reads the "articles" items under "results", passing a default JsonElement when "results" is
    /// absent; entries without an "id" are skipped.
    /// </summary>
    internal static IReadOnlyList<KnowledgeSearchHit> ListFrom(JsonElement body) =>
        JsonShapes.Items(JsonShapes.Object(body, "results").GetValueOrDefault(), "articles")
            .Select(hit => JsonShapes.Text(hit, "id") is { } id
                ? new KnowledgeSearchHit(id, JsonShapes.Text(hit, "title") ?? string.Empty, JsonShapes.Text(hit, "subtitle"), JsonShapes.Text(hit, "url"))
                : null)
            .OfType<KnowledgeSearchHit>()
            .ToList();
}
