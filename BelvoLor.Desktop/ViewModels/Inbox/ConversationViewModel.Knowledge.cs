/*
 * Serves the knowledge base panel and Copilot source previews: searching combines locally held
 * snippets with articles from the server, and opening a hit loads a preview that can be appended
 * to the draft. Searches and previews each use a generation counter so that only the latest
 * request may update the lists, busy flag or notices. `LoadPreviewAsync` is shared by the
 * knowledge list and Copilot sources through delegates for showing, reading the current generation
 * and reporting. `NotifyKnowledgeStates` raises the properties that depend on the plan lock and
 * the composer.
 */
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel
{
    /// <summary>
    /// Read and trimmed only when the panel is opened; typing alone does not search.
    /// </summary>
    [ObservableProperty]
    public partial string KnowledgeSearchText { get; set; } = string.Empty;

    /// <summary>
    /// Shared by searches and previews, so either kind of request shows the same busy indicator.
    /// </summary>
    [ObservableProperty]
    public partial bool IsKnowledgeBusy { get; private set; }

    // Собственный отказ поиска не показывается поверх статуса искусственного
    // интеллекта: Copilot диагностируют отдельно, источники — отдельно.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasKnowledgeNotice))]
    public partial string? KnowledgeNotice { get; private set; }

    /// <summary>
    /// While a preview is shown the list is hidden and insert becomes available if the preview
    /// allows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasKnowledgePreview), nameof(ShowKnowledgeList), nameof(CanInsertKnowledge))]
    public partial KnowledgePreviewViewModel? KnowledgePreview { get; private set; }


    public bool HasKnowledgeNotice => KnowledgeNotice is not null;
    public bool HasKnowledgePreview => KnowledgePreview is not null;

    // Список скрыт просмотром записи: одно направление действия одним экраном.
    public bool ShowKnowledgeList => KnowledgePreview is null && !_context.KnowledgeBase.IsLocked;
    public bool HasCopilotSourcePreview => CopilotSourcePreview is not null;
    public bool HasKnowledgeArticles => KnowledgeArticles.Count > 0;
    public bool HasKnowledgeSnippets => KnowledgeSnippets.Count > 0;
    /// <summary>
    /// Set by `SearchKnowledgeAsync` only after a current search finishes, so an empty panel during
    /// loading is not reported as empty.
    /// </summary>
    public bool IsKnowledgeEmpty { get; private set; }

    public bool OffersKnowledge => Conversation is not null;
    public bool CanOpenKnowledge => OffersKnowledge && !_context.KnowledgeBase.IsLocked;

    public string KnowledgeToolTip => _context.KnowledgeBase.IsLocked
        ? L.KnowledgeNotInPlan
        : L.KnowledgeBase;

    /// <summary>
    /// Both need the composer to be editable as well as the preview to allow insertion.
    /// </summary>
    public bool CanInsertKnowledge => CanCompose && KnowledgePreview?.CanInsert == true;
    public bool CanInsertCopilotSource => CanCompose && CopilotSourcePreview?.CanInsert == true;

    /// <summary>
    /// Resets the panel, makes sure snippets are loaded, reports a locked plan or incomplete
    /// snippets, and then searches with the current text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenKnowledge))]
    private async Task OpenKnowledgeAsync()
    {
        KnowledgePreview = null;
        KnowledgeNotice = null;

        // Снимки отсутствуют до первого столкновения с пакетом справки или при
        // динамической подгрузке страницы. Их отсутствие не должно выглядеть
        // как пустой шкаф: прикладной интерфейс ограничен десятью результатами.
        await _context.KnowledgeBase.EnsureSnippetsAsync();
        // Raised after loading snippets because the lock state may have changed during that call.
        NotifyKnowledgeStates();
        if (_context.KnowledgeBase.IsLocked)
        {
            KnowledgeNotice = L.KnowledgeNotInPlan;
            return;
        }
        if (_context.KnowledgeBase.SnippetsIncomplete)
        {
            // Not a stopping case: the search still runs with whatever snippets exist, and a later
            // notice from the search may replace this one.
            KnowledgeNotice = L.KnowledgeSnippetsIncomplete;
        }
        var query = KnowledgeSearchText.Trim();
        // The generation is incremented here so any earlier search still waiting on the server
        // drops its answer.
        await SearchKnowledgeAsync(query, ++_knowledgeSearchGeneration);
    }


    [RelayCommand]
    private void KnowledgeBack()
    {
        // Bumping the generation stops a preview still loading from reappearing after the user
        // went back.
        _knowledgePreviewGeneration++;
        KnowledgePreview = null;
    }

    [RelayCommand]
    private void InsertKnowledge()
    {
        if (KnowledgePreview is not { } preview)
        {
            return;
        }
        // A trimmed insertion shows the trimmed notice; a full insertion clears any notice.
        KnowledgeNotice = InsertKnowledgeText(preview) ? L.CopilotTrimmed : null;
    }



    [RelayCommand]
    private void InsertCopilotSource()
    {
        if (CopilotSourcePreview is not { } preview)
        {
            return;
        }
        // Same insertion as for knowledge hits, but the outcome is reported through the Copilot
        // notice.
        CopilotNotice = InsertKnowledgeText(preview) ? L.CopilotTrimmed : null;
    }

    /// <summary>
    /// Clears both lists, fills snippets synchronously from the local store, then adds server
    /// articles unless paused; a superseded request leaves lists, busy flag and empty state to the
    /// newer one.
    /// </summary>
    private async Task SearchKnowledgeAsync(string query, int generation)
    {
        KnowledgeArticles.Clear();
        KnowledgeSnippets.Clear();
        IsKnowledgeEmpty = false;
        // Пустой и слишком короткий текст не уходят на сервер; пустой шкаф — не
        // состояние отказа.
        if (query.Length < BelvoLorApi.MinKnowledgeQueryLength || _context.KnowledgeBase.IsLocked)
        {
            // Lists are cleared and `IsKnowledgeEmpty` stays false, so a short query shows neither
            // results nor the empty state.
            NotifyKnowledgeLists();
            return;
        }

        // Снимки отвечают мгновенно и не зависят от сети: их видно уже здесь,
        // даже если сервер источниками отвечать не будет.
        foreach (var hit in _context.KnowledgeBase.FindSnippets(query))
        {
            // Added before any network call, so snippet hits stay visible even when the article
            // search fails.
            KnowledgeSnippets.Add(KnowledgeHitViewModel.Of(hit));
        }
        if (_context.IsPaused)
        {
            // Сетевая часть не исполняется вовсе: у нее не выполняется даже
            // вторая попытка.
            KnowledgeNotice = L.KnowledgePaused;
            NotifyKnowledgeLists();
            return;
        }

        IsKnowledgeBusy = true;
        try
        {
            // Bounded by `MaxKnowledgeSearchResults`; the lifetime token cancels it when the view
            // closes.
            var articles = await _context.Api.SearchKnowledgeAsync(query, BelvoLorApi.MaxKnowledgeSearchResults, _lifetime.Token);
            if (generation != _knowledgeSearchGeneration)
            {
                // Ответ на заменённый запрос не переписывает видимые результаты.
                return;
            }
            foreach (var article in articles)
            {
                KnowledgeArticles.Add(KnowledgeHitViewModel.Of(article));
            }
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
            // The view is closing, so nothing more is updated; the finally block still runs first.
            return;
        }
        catch (ApiException error) when (error.Code == "ERR_QUERY_TOO_SHORT")
        {
            // Порог клиента меньше серверного: ошибка окончательная, отказ не
            // показывается — список остаётся таким, каким его набрали снимки.
        }
        catch (Exception error)
        {
            // Observed even for a superseded search; only the notice is limited to the current
            // one.
            _context.Observe(error);
            if (generation == _knowledgeSearchGeneration)
            {
                // Rate limiting shows the paused notice; anything else shows the generic
                // description.
                KnowledgeNotice = error is ApiException { StatusCode: HttpStatusCode.TooManyRequests }
                    ? L.KnowledgePaused
                    : ApiErrorText.Describe(error).Message;
            }
        }
        finally
        {
            if (generation == _knowledgeSearchGeneration)
            {
                // Only the current search clears the flag, so an older search finishing does not
                // hide the indicator of the newer one.
                IsKnowledgeBusy = false;
            }
        }
        // A superseded search leaves the newer one's lists and empty state alone.
        if (generation != _knowledgeSearchGeneration)
        {
            return;
        }
        // Empty only when both local snippets and server articles are missing; a too-short-query
        // error from the server ends here too.
        IsKnowledgeEmpty = KnowledgeArticles.Count == 0 && KnowledgeSnippets.Count == 0;
        NotifyKnowledgeLists();
    }

    /// <summary>
    /// `type` "snippet" reads a snippet and any other value reads an article; `show`, `current` and
    /// `notify` target either the knowledge preview or the Copilot source preview.
    /// </summary>
    private async Task LoadPreviewAsync(
        string type,
        string id,
        int generation,
        Action<KnowledgePreviewViewModel?> show,
        Func<int> current,
        Action<string?> notify)
    {
        IsKnowledgeBusy = true;
        // Clears the previous notice of that target before loading.
        notify(null);
        try
        {
            var preview = type == "snippet"
                ? await _context.KnowledgeBase.GetSnippetAsync(id, _lifetime.Token) is { } snippet
                    ? KnowledgePreviewViewModel.Of(snippet)
                    : null
                : await _context.KnowledgeBase.GetArticleAsync(id, _lifetime.Token) is { } article
                    ? KnowledgePreviewViewModel.Of(article)
                    : null;
            // For example a hit opened as generation 5 followed by Back, which makes it 6, drops
            // the loaded preview here.
            if (generation != current())
            {
                return;
            }
            // A missing entry shows null, which closes any previous preview, and reports it as
            // gone.
            show(preview);
            if (preview is null)
            {
                notify(L.KnowledgeGone);
            }
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            if (generation != current())
            {
                return;
            }
            _context.Observe(error);
            // Feature, missing-entry and rate-limit errors map to fixed messages; anything else
            // gets the generic description.
            notify(error switch
            {
                ApiException { Code: "ERR_FEATURE_NOT_AVAILABLE" } => L.KnowledgeNotInPlan,
                ApiException { Code: "ERR_NOT_FOUND" or "ERR_INVALID_ID" }
                    or ApiException { StatusCode: HttpStatusCode.NotFound } => L.KnowledgeGone,
                ApiException { StatusCode: HttpStatusCode.TooManyRequests } => L.KnowledgePaused,
                _ => ApiErrorText.Describe(error).Message,
            });
        }
        finally
        {
            // Cleared for every request, including superseded ones, and the states are raised so
            // insert availability follows the preview.
            IsKnowledgeBusy = false;
            NotifyKnowledgeStates();
        }
    }


    /// <summary>
    /// Raised together because the three values change together at the end of a search.
    /// </summary>
    private void NotifyKnowledgeLists()
    {
        OnPropertyChanged(nameof(HasKnowledgeArticles));
        OnPropertyChanged(nameof(HasKnowledgeSnippets));
        OnPropertyChanged(nameof(IsKnowledgeEmpty));
    }

    /// <summary>
    /// Covers everything that depends on the plan lock, the conversation or the composer state.
    /// </summary>
    private void NotifyKnowledgeStates()
    {
        OnPropertyChanged(nameof(OffersKnowledge));
        OnPropertyChanged(nameof(CanOpenKnowledge));
        OnPropertyChanged(nameof(KnowledgeToolTip));
        OnPropertyChanged(nameof(ShowKnowledgeList));
        OnPropertyChanged(nameof(CanInsertKnowledge));
        OnPropertyChanged(nameof(CanInsertCopilotSource));
        OpenKnowledgeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Kept apart from `KnowledgePreview` so a Copilot source and a knowledge hit can be previewed
    /// independently.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCopilotSourcePreview), nameof(CanInsertCopilotSource))]
    public partial KnowledgePreviewViewModel? CopilotSourcePreview { get; private set; }

    [RelayCommand]
    private Task ShowKnowledgeHitAsync(KnowledgeHitViewModel hit)
    {
        // Each click gets a new generation, so clicking a second hit before the first loads shows
        // only the second.
        var generation = ++_knowledgePreviewGeneration;
        return LoadPreviewAsync(hit.Type, hit.Id, generation,
            preview => KnowledgePreview = preview,
            () => _knowledgePreviewGeneration,
            notice => KnowledgeNotice = notice);
    }

    [RelayCommand]
    private Task ShowCopilotSourceAsync(KnowledgeSourceViewModel source)
    {
        // Uses its own counter, so loading a source does not cancel a knowledge preview and vice
        // versa.
        var generation = ++_sourcePreviewGeneration;
        return LoadPreviewAsync(source.Type, source.Id, generation,
            preview => CopilotSourcePreview = preview,
            () => _sourcePreviewGeneration,
            notice => CopilotNotice = notice);
    }

    [RelayCommand]
    private void CloseCopilotSource()
    {
        // Bumping the generation stops a source still loading from reopening the preview.
        _sourcePreviewGeneration++;
        CopilotSourcePreview = null;
    }

    /// <summary>Appends to the draft as a normal edit. Limit 10 000.</summary>
    private bool InsertKnowledgeText(KnowledgePreviewViewModel preview)
    {
        // Returns false without changing the draft when insertion is not allowed, which callers
        // treat as not trimmed.
        if (!CanCompose || !preview.CanInsert)
        {
            return false;
        }
        var draft = DraftText;
        // A whitespace-only draft is replaced rather than appended to; otherwise a space is added
        // only when the draft does not already end in whitespace. No undo snapshot is recorded.
        var appended = string.IsNullOrWhiteSpace(draft)
            ? preview.Text
            : draft + (char.IsWhiteSpace(draft[^1]) ? string.Empty : " ") + preview.Text;
        // The combined text is trimmed, so the end of the inserted text is what gets cut.
        var trimmed = appended.Length > BelvoLorApi.MaxMessageLength;
        DraftText = trimmed ? appended[..BelvoLorApi.MaxMessageLength] : appended;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
        return trimmed;
    }
}
