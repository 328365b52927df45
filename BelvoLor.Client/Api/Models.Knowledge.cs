/*
 * Maps untyped server JSON items onto knowledge base article and snippet records, plus a page
 * record for snippet lists. Each From reads its fields through the tolerant JsonShapes readers and
 * returns null when the item has no non-blank string id, so a caller can skip such items. Missing
 * text fields become empty strings and a missing flag becomes false.
 */
using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>A knowledge base article; <see cref="Content"/> is HTML.</summary>
public sealed record KnowledgeArticle(string Id, string Title, string Content, string Status, bool IsPublished,
    bool? IsPortalVisible)
{
    /// <summary>
    /// IsPortalVisible stays null when the member is absent or not a boolean, unlike IsPublished,
    /// which falls back to false.
    /// </summary>
    internal static KnowledgeArticle? From(JsonElement? item) =>
        JsonShapes.Text(item, "id") is { } id
            ? new KnowledgeArticle(id,
                JsonShapes.Text(item, "title") ?? string.Empty,
                JsonShapes.Text(item, "content") ?? string.Empty,
                JsonShapes.Text(item, "status") ?? string.Empty,
                JsonShapes.Bool(item, "is_published") ?? false,
                JsonShapes.Bool(item, "is_portal_visible"))
            : null;
}

/// <summary>An agent snippet: a question and its pasteable answer (HTML).</summary>
public sealed record KnowledgeSnippet(string Id, string Question, string Answer, bool IsActive)
{
    /// <summary>
    /// An item whose is_active is missing or not a boolean yields an inactive snippet.
    /// </summary>
    internal static KnowledgeSnippet? From(JsonElement? item) =>
        JsonShapes.Text(item, "id") is { } id
            ? new KnowledgeSnippet(id,
                JsonShapes.Text(item, "question") ?? string.Empty,
                JsonShapes.Text(item, "answer") ?? string.Empty,
                JsonShapes.Bool(item, "is_active") ?? false)
            : null;
}

public sealed record KnowledgeSnippetPage(IReadOnlyList<KnowledgeSnippet> Items, int Total, int Page);
