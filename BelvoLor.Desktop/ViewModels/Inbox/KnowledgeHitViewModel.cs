namespace BelvoLor.Desktop.ViewModels.Inbox;

using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

/// <summary>
/// A single result in the knowledge-base search, for one of the two kinds.
///
/// Snippets and articles share one list; the kind is carried in <see cref="Type"/>.
/// </summary>
public sealed class KnowledgeHitViewModel
{
    KnowledgeHitViewModel(string type, string id, string title, string detail)
    {
        Type = type;
        Id = id;
        // An empty title falls back to the localized placeholder; a null one would throw here.
        Title = title.Length > 0 ? title : L.KnowledgeUntitled;
        Detail = detail;
    }

    /// <summary>"snippet" or "article", distinguishing the two links inserted from one another.</summary>
    public string Type { get; }

    public string Id { get; }

    public string Title { get; }

    /// <summary>A one-line text shown under the title: the article's subtitle, or the start of the snippet's answer.</summary>
    public string? Detail { get; }

    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>
    /// Article hits come from the backend search; their subtitle may be null, which HasDetail
    /// treats as no detail.
    /// </summary>
    public static KnowledgeHitViewModel Of(KnowledgeSearchHit hit) =>
        new("article", hit.Id, hit.Title, hit.Subtitle);

    /// <summary>
    /// 120 characters keeps the snippet answer to one line under the question.
    /// </summary>
    public static KnowledgeHitViewModel Of(KnowledgeSnippet snippet) =>
        new("snippet", snippet.Id, snippet.Question, Shorten(KnowledgeText.FromHtml(snippet.Answer), 120));

    /// <summary>
    /// Cuts at the character count, then trims trailing spaces before the ellipsis; for example 125
    /// characters become 120 or fewer plus "…". A cut can split a surrogate pair.
    /// </summary>
    internal static string Shorten(string text, int length) =>
        text.Length <= length ? text : text[..length].TrimEnd() + "…";
}

/// <summary>
/// A knowledge-base source behind a message, shown with the confidence it was used with.
/// </summary>
public sealed class KnowledgeSourceViewModel
{
    public KnowledgeSourceViewModel(KnowledgeSource source)
    {
        Type = source.Type;
        Id = source.Id;
        var title = source.Title.Length > 0 ? source.Title : L.KnowledgeUntitled;
        var confidence = source.Confidence;
        // A null or empty confidence leaves the label as the bare title, with no separator.
        Label = confidence is { Length: > 0 } ? $"{title} · {L.KnowledgeConfidence(confidence)}" : title;
    }

    /// <summary>"article" or "snippet", distinguishing the two links from one another.</summary>
    public string Type { get; }

    /// <summary>The article or snippet identifier, read together with <see cref="Type"/>.</summary>
    public string Id { get; }

    /// <summary>The source title (or a placeholder when it is empty), followed by the confidence when there is one.</summary>
    public string Label { get; }

    /// <summary>Screen-reader name, carrying the word "source" that the visible chip leaves implicit.</summary>
    public string AccessibleName => L.KnowledgeSourceName(Label);
}
