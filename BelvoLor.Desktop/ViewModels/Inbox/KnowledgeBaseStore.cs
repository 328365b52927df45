namespace BelvoLor.Desktop.ViewModels.Inbox;

using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The operator's copy of the knowledge base.
///
/// The snippet list is loaded in pages and searched locally, so the autocomplete stays immediate instead
/// of round-tripping on every keystroke. A loaded list is trusted for a few minutes before the next
/// search fetches it again, and fetched articles are reused for the same time. A load that comes back
/// incomplete says so through <see cref="SnippetsIncomplete"/>.
/// </summary>
public sealed class KnowledgeBaseStore
{
    public KnowledgeBaseStore(ShellContext context) => this.context = context;

    /// <summary>Hard cap on snippet pages fetched per attempt. 3 x 200 = 600.</summary>
    const int MaxSnippetPages = 3;

    /// <summary>How long a loaded snippet list is trusted before a search re-fetches it.</summary>
    static readonly TimeSpan SnippetsMaxAge = TimeSpan.FromMinutes(5);

    /// <summary>How long a fetched article is reused. Articles change when staff edit them, so this only
    /// bounds how long an answer can be stale; re-inserting the same answer otherwise refetches it.</summary>
    static readonly TimeSpan ArticleMaxAge = TimeSpan.FromMinutes(5);

    /// <summary>Fetched articles by id, with when they were fetched (shell clock, for determinism).</summary>
    readonly Dictionary<string, (KnowledgeArticle Article, DateTimeOffset FetchedAt)> _articles = new(StringComparer.Ordinal);

    ShellContext context;
    IReadOnlyList<KnowledgeSnippet> _snippets = Array.Empty<KnowledgeSnippet>();
    DateTimeOffset? _snippetsAt;
    Task? _loading;

    /// <summary>
    /// The backend reported the knowledge feature as not available and the shell holds the lock for it.
    /// While locked, no snippet list is loaded.
    /// </summary>
    public bool IsLocked => context.IsLocked("knowledge_base");

    /// <summary>
    /// True when fewer snippets arrived than the backend's reported total, for instance because the page
    /// cap was reached. Set by the same load that filled <see cref="Snippets"/>, so the operator can tell
    /// that the suggestions they are seeing are not the whole set.
    /// </summary>
    public bool SnippetsIncomplete { get; private set; }

    public IReadOnlyList<KnowledgeSnippet> Snippets => _snippets;

    /// <summary>Loads the snippet list on first use, or once <see cref="SnippetsMaxAge"/> has passed.
    /// When locked or paused it does nothing at all, so the endpoint is not hammered for a feature that
    /// is switched off.</summary>
    public Task EnsureSnippetsAsync()
    {
        // A search arriving while a load is still running shares that load instead of starting a
        // second one, so pages are never fetched twice at once.
        if (_loading is { IsCompleted: false })
        {
            return _loading;
        }

        // Locked or paused short-circuits before the age check, so a stale list is kept as is
        // rather than refreshed while the feature is off.
        var nothingToDo = IsLocked || context.IsPaused
            || _snippetsAt is { } loadedAt && context.Time.GetUtcNow() - loadedAt < SnippetsMaxAge;
        if (nothingToDo)
        {
            return Task.CompletedTask;
        }

        // A completed task stays in the field, so only the running check above keeps it from being
        // returned again.
        _loading = LoadSnippetsAsync();
        return _loading;
    }

    /// <summary>An article needed for insertion, from the cache while it is fresh and over the network
    /// while it is not, so re-inserting the same answer does not refetch an unchanged article.</summary>
    public async Task<KnowledgeArticle?> GetArticleAsync(string id, CancellationToken cancellationToken)
    {
        var now = context.Time.GetUtcNow();
        // Cache entries are only replaced, never removed, so an expired article stays in the
        // dictionary until it is fetched again.
        if (_articles.TryGetValue(id, out var cached) && now - cached.FetchedAt < ArticleMaxAge)
        {
            return cached.Article;
        }

        // A feature-unavailable error locks the store and still propagates to the caller; any
        // other failure propagates without locking.
        var article = await Guard(() => context.Api.GetKnowledgeArticleAsync(id, cancellationToken));
        if (article is not null)
        {
            // The fetch time is read after the await, so the age counts from arrival, not from the
            // request.
            _articles[id] = (article, context.Time.GetUtcNow());
        }

        return article;
    }

    /// <summary>
    /// The loaded list holds only active snippets, so an inactive one is always fetched from the
    /// backend.
    /// </summary>
    public async Task<KnowledgeSnippet?> GetSnippetAsync(string id, CancellationToken cancellationToken)
    {
        // Prefer the loaded copy; the inactive flag on it is what the picker's caveat shows.
        return _snippets.FirstOrDefault(s => s.Id == id)
            ?? await Guard(() => context.Api.GetKnowledgeSnippetAsync(id, cancellationToken));
    }

    /// <summary>Client-side match over the loaded snippets, ordered by question.</summary>
    public IReadOnlyList<KnowledgeSnippet> FindSnippets(string query)
    {
        // Local, so case-insensitive and independent of the backend's collation.
        return _snippets
            .Where(s => s.Question.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || KnowledgeText.FromHtml(s.Answer).Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(s => s.Question, StringComparer.Create(L.Culture, ignoreCase: true))
            .ToList();
    }

    async Task LoadSnippetsAsync()
    {
        try
        {
            var loaded = new List<KnowledgeSnippet>();
            // Starts unbounded so the first page is always requested; the real total replaces it
            // after that page.
            var total = int.MaxValue;
            // Stops at whichever comes first: the reported total or the page cap, for example a
            // total of 1,000 stops after 600.
            for (var page = 1; loaded.Count < total && page <= MaxSnippetPages; page++)
            {
                // No cancellation, so a load runs to its end even if the search that triggered it
                // is gone.
                var result = await context.Api.GetKnowledgeSnippetsAsync(page, BelvoLorApi.KnowledgeSnippetPageSize, cancellationToken: default);
                loaded.AddRange(result.Items);
                // Each page overwrites the total, so the last page's figure decides completeness.
                total = result.Total;

                // An empty page with items still owed would otherwise spin to the cap for nothing.
                if (result.Items.Count == 0)
                {
                    break;
                }
            }

            // The total is the whole catalogue; falling short of it means this load is incomplete.
            SnippetsIncomplete = loaded.Count < total;

            // The picker offers what staff can insert, so inactive snippets are skipped at the source.
            _snippets = loaded.Where(s => s.IsActive).ToList();
            // Set only on success; a failed load leaves the old timestamp, so the next search
            // retries at once only if there was none yet.
            _snippetsAt = context.Time.GetUtcNow();
        }
        catch (ApiException ex) when (ex.Code == "ERR_FEATURE_NOT_AVAILABLE")
        {
            // The lock makes IsLocked true, which stops every later EnsureSnippetsAsync call from
            // loading.
            context.Lock("knowledge_base");
            context.Report(ex);
        }
        catch (Exception ex)
        {
            // Transient: the suggestion list stays whatever it was and the next search tries again.
            context.Observe(ex);
        }
    }

    async Task<T?> Guard<T>(Func<Task<T>> call)
        where T : class
    {
        try
        {
            return await call();
        }
        catch (ApiException ex) when (ex.Code == "ERR_FEATURE_NOT_AVAILABLE")
        {
            context.Lock("knowledge_base");
            context.Report(ex);
            // Rethrown after locking, unlike the snippet load, so callers of single fetches see
            // the failure.
            throw;
        }
    }
}
