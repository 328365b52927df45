/*
 * Holds conversation view models in a list, most recently used first, and creates them through the
 * injected factory on a miss. When the list grows past capacity, older entries without pending
 * sends are disposed. If an evicted entry has draft text or a non-default mode, that state is
 * saved by id and restored the next time the same id is created.
 */
namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Keeps a bounded, most-recently-used set of conversations and saves the drafts of evicted ones.
public sealed class ConversationCache
{
    readonly Func<string, ConversationViewModel> _create;
    readonly int _capacity;

    readonly List<ConversationViewModel> _recent = [];
    readonly Dictionary<string, (ComposerMode Mode, string Text)> _drafts = [];

    public ConversationCache(Func<string, ConversationViewModel> create, int capacity = 10)
    {
        _create = create;
        _capacity = capacity;
    }

    public IReadOnlyList<ConversationViewModel> Items => _recent;

    public ConversationViewModel? Find(string conversationId) =>
        _recent.FirstOrDefault(c => c.Id == conversationId);

    /// <summary>
    /// The found or new conversation moves to the front before trimming, so this call never evicts
    /// it. `created` is true only on a cache miss.
    /// </summary>
    public ConversationViewModel Get(string conversationId, out bool created)
    {
        var conversation = Find(conversationId);
        created = conversation is null;
        conversation ??= Restore(_create(conversationId));
        _recent.Remove(conversation);
        _recent.Insert(0, conversation);
        Trim();
        return conversation;
    }

    /// Disposes and drops every cached conversation and saved draft.
    public void Clear()
    {
        foreach (var conversation in _recent)
            conversation.Dispose();
        _recent.Clear();
        _drafts.Clear();
    }

    ConversationViewModel Restore(ConversationViewModel conversation)
    {
        if (_drafts.Remove(conversation.Id, out var draft))
        {
            conversation.Mode = draft.Mode;
            conversation.DraftText = draft.Text;
        }
        return conversation;
    }

    /// <summary>
    /// Walks from the oldest entry toward index 1 and stops once the count fits the capacity.
    /// Entries with pending sends are skipped, so the list can stay above capacity.
    /// </summary>
    void Trim()
    {
        // Keep the most recent head.
        for (var i = _recent.Count - 1; i > 0 && _recent.Count > _capacity; i--)
        {
            var conversation = _recent[i];
            // Never discard a conversation with pending sends.
            if (conversation.HasPendingSends)
                continue;

            // Only a non-empty draft is stored. Restore removes the stored draft when it is
            // applied.
            if (conversation.DraftText.Length > 0 || conversation.Mode != default)
                _drafts[conversation.Id] = (conversation.Mode, conversation.DraftText);
            _recent.RemoveAt(i);
            conversation.Dispose();
        }
    }
}
