namespace BelvoLor.Desktop.ViewModels.Inbox;

using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

/// <summary>
/// What the side panel shows for a result: an article is fetched to read it, a snippet already carries its answer.
/// </summary>
public sealed class KnowledgePreviewViewModel
{
    /// <summary>
    /// Only the panel text is capped at 4,000 characters; the inserted text stays full length.
    /// </summary>
    const int DisplayLength = 4000;

    KnowledgePreviewViewModel(string title, string text, bool canInsert, string? note)
    {
        Title = title.Length > 0 ? title : L.KnowledgeUntitled;
        Text = text;
        DisplayText = KnowledgeHitViewModel.Shorten(text, DisplayLength);
        // An empty text can never be inserted, even when the source itself allows it.
        CanInsert = canInsert && text.Length > 0;
        // A caller's note wins; the empty-text note only appears when the source gave no reason of
        // its own.
        Note = note ?? (text.Length == 0 ? L.KnowledgeEmpty : null);
    }

    public string Title { get; }

    /// <summary>The full text placed in the reply on insert, when inserting.</summary>
    public string Text { get; }

    /// <summary>The text rendered in the panel, shortened for display. Insertion uses <see cref="Text"/>.</summary>
    public string DisplayText { get; }

    /// <summary>False for an unpublished article, an inactive snippet, or an empty text.</summary>
    public bool CanInsert { get; }

    /// <summary>Why insertion is off or limited, shown under the buttons; null when there is nothing to say.</summary>
    public string? Note { get; }

    public bool HasNote => Note is not null;

    public static KnowledgePreviewViewModel Of(KnowledgeArticle article) =>
        new(
            article.Title,
            KnowledgeText.FromHtml(article.Content),
            canInsert: article.IsPublished,
            note: article.IsPublished
                ? article.IsPortalVisible is false ? L.KnowledgeInternal : null
                : L.KnowledgeNotPublished(article.Status));

    public static KnowledgePreviewViewModel Of(KnowledgeSnippet snippet) =>
        new(
            snippet.Question,
            KnowledgeText.FromHtml(snippet.Answer),
            canInsert: snippet.IsActive,
            note: snippet.IsActive ? null : L.KnowledgeInactive);
}
