using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// One copilot result: a suggested reply, a summary, the visitor's mood or an improved draft, with
/// the knowledge sources behind it. Immutable; a card that gains sources is replaced.
/// </summary>
public sealed class CopilotCardViewModel
{
    private static readonly string[] ConfidenceOrder =
        [KnowledgeConfidence.High, KnowledgeConfidence.Medium, KnowledgeConfidence.Low];

    public CopilotCardViewModel(CopilotAction kind, string title, string text, DateTimeOffset createdAt,
        string? suggestionId, IReadOnlyList<KnowledgeSource>? sources)
    {
        Kind = kind;
        Title = title;
        Text = text;
        CreatedAt = createdAt;
        SuggestionId = suggestionId;
        Sources = (sources ?? []).Select(source => new KnowledgeSourceViewModel(source)).ToList();
        // The caption names the best confidence among the sources; a card without any has none.
        ConfidenceText = ConfidenceOrder.FirstOrDefault(level => sources?.Any(s => s.Confidence == level) == true)
            is { } best ? L.KnowledgeConfidence(best) : string.Empty;
    }

    public CopilotAction Kind { get; }
    public string Title { get; }
    public string Text { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>Set for suggestions the server tracks, whose outcome is reported back.</summary>
    public string? SuggestionId { get; }

    public IReadOnlyList<KnowledgeSourceViewModel> Sources { get; }
    public bool HasSources => Sources.Count > 0;
    public string ConfidenceText { get; }

    /// <summary>Only a suggested reply or an improved draft is text for the composer.</summary>
    public bool CanApply => Kind is CopilotAction.Suggest or CopilotAction.Improve;
}
