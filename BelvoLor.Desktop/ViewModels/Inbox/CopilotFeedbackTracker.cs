using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Tracks which Copilot suggestions the operator used, so that quality signal can be reported.
/// UI-thread only, matching the other conversation trackers.
public sealed class CopilotFeedbackTracker
{
    private readonly Dictionary<string, string> _applied = new();
    private readonly HashSet<string> _settled = new();

    public bool IsSettled(string suggestionId) => _settled.Contains(suggestionId);

    /// True while at least one applied suggestion still awaits its outcome.
    public bool HasApplied => _applied.Count > 0;

    /// Remembers that a suggestion was applied as text, awaiting its outcome.
    /// Re-applying refreshes the remembered text, so the last applied wins.
    public void Applied(string suggestionId, string text)
    {
        // Once settled, a suggestion is never tracked again, so re-applying after a reply or
        // dismissal reports nothing.
        if (!_settled.Contains(suggestionId))
        {
            _applied[suggestionId] = text.Trim();
        }
    }

    /// A copied suggestion is not an accepted suggestion; it simply ends tracking.
    public void Copied(string suggestionId)
    {
        // Copying only settles a suggestion that was not applied; an applied one keeps waiting for
        // its reply outcome.
        if (!_applied.ContainsKey(suggestionId))
        {
            _settled.Add(suggestionId);
        }
    }

    /// Returns whether explicit review dismissed the suggestion; applied suggestions are not dismissed.
    public bool TryDismiss(string suggestionId) =>
        !_applied.ContainsKey(suggestionId) && _settled.Add(suggestionId);

    /// Takes every applied-but-unreported suggestion with its outcome: used verbatim or edited first.
    /// Called when an operator reply goes out.
    public IReadOnlyList<CopilotFeedbackItem> TakeForReply(string sentText)
    {
        if (_applied.Count == 0)
        {
            return Array.Empty<CopilotFeedbackItem>();
        }

        // Both sides are trimmed, so whitespace-only differences still count as Accepted rather than
        // Edited.
        var sent = sentText.Trim();
        List<CopilotFeedbackItem> items = new();
        // Every pending suggestion is judged against the same sent text; with two applied, at most
        // one can match verbatim.
        foreach ((string id, string applied) in _applied)
        {
            // Settling here blocks later Applied, Copied or TryDismiss calls from reporting the
            // same suggestion twice.
            _settled.Add(id);
            items.Add(sent == applied
                ? new CopilotFeedbackItem(id, CopilotFeedback.Accepted, null)
                : new CopilotFeedbackItem(id, CopilotFeedback.Edited, sent));
        }

        _applied.Clear();
        return items;
    }

    /// Drops applied-but-unreported suggestions without an outcome, for when the operator changes conversation.
    public void Discard() => _applied.Clear();
}
