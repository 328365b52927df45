/*
 * Runs voice dictation for the conversation composer: it starts the shared recorder, counts
 * elapsed time, stops at the limit or on Done, rejects short or silent clips, uploads the rest for
 * transcription and appends the text to the draft with a one-step undo. Every async step captures
 * `_dictationGeneration` and checks it again after each await, so that Cancel, Start, Retry or a
 * conversation switch can discard late results. A clip that fails for a transient reason is kept
 * in `_retainedRecording` with its language so Retry can upload it again without re-recording.
 * `NotifyStates` recomputes the whole view state and calls the feature notifiers, including
 * `NotifyDictationStates`, which also stops recording once dictation may no longer run.
 */
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using Avalonia.Threading;
using BelvoLor.Client.Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Runtime.InteropServices;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase
{
    public event EventHandler<SidePanelState>? SidePanelChanged;

    /// <summary>
    /// The properties computed from the conversation, the context's capabilities and the busy flag;
    /// NotifyStates raises them together.
    /// </summary>
    private static readonly string[] StateProperties =
    [
        nameof(Title), nameof(Initials), nameof(Subject), nameof(HasSubject), nameof(HeaderDetails),
        nameof(PriorityValue), nameof(PriorityText), nameof(IsHighPriority), nameof(IsUrgent),
        nameof(PriorityMenuText), nameof(Status), nameof(StatusText), nameof(AssignmentText),
        nameof(HasAssignment), nameof(IsClosed), nameof(IsHandoff), nameof(IsOpenStatus),
        nameof(IsAssignedStatus), nameof(IsPendingStatus), nameof(IsAiActive), nameof(AiStateText),
        nameof(OffersTakeOver), nameof(OffersAssignToMe), nameof(OffersResumeAi), nameof(OffersClose),
        nameof(OffersReopen), nameof(CanTakeOver), nameof(CanAssignToMe), nameof(CanResumeAi),
        nameof(CanClose), nameof(CanReopen), nameof(CanChangePriority), nameof(IsReadOnly),
        nameof(ReadOnlyText), nameof(ComposerPlaceholder), nameof(CanCompose), nameof(CanAttach),
        nameof(AttachToolTip), nameof(ShowAiActiveHint), nameof(ShowNoteOnlyHint), nameof(ShowClosedHint),
        nameof(OffersTransfer), nameof(CanTransfer), nameof(OffersContactCard), nameof(OffersCreateContact),
        nameof(OffersTeamShare), nameof(ShowCloseInBar), nameof(ShowCloseInMenu),
        nameof(CanInsertKnowledge), nameof(CanInsertCopilotSource),
    ];

    /// <summary>
    /// Raises every property in `StateProperties` and then lets each feature refresh its own
    /// derived state and command availability, so any change to the conversation, the context's
    /// capabilities or the busy flag should end with this call.
    /// </summary>
    private void NotifyStates()
    {
        foreach (string name in StateProperties)
            OnPropertyChanged(name);

        NotifyCopilotStates();
        CloseTransferQuestionIfUnavailable();
        NotifySidePanelStates();
        LoadDetailsIfShown();
        NotifyTranslationStates();
        NotifyReactionStates();
        // Called after the shared properties are raised, so `CanCompose` and the context flags it
        // reads are already current; it may cancel an active dictation.
        NotifyDictationStates();
        NotifyKnowledgeStates();
        TakeOverCommand.NotifyCanExecuteChanged();
        ResumeAiCommand.NotifyCanExecuteChanged();
        AssignToMeCommand.NotifyCanExecuteChanged();
        OpenTransferCommand.NotifyCanExecuteChanged();
        OpenTeamShareCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        ReopenCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        AttachCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Lifecycle goes Idle, Starting, Recording, Recognizing and back to Idle; commands read it to
    /// guard against running twice, for example Finish moves to Recognizing before its first await.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDictating), nameof(IsRecognizingDictation), nameof(ShowDictationRow),
        nameof(CanStartDictation), nameof(DictationStatusText), nameof(HasPendingSends))]
    [NotifyCanExecuteChangedFor(nameof(StartDictationCommand), nameof(FinishDictationCommand),
        nameof(RetryDictationCommand), nameof(SendCommand))]
    public partial DictationState DictationState { get; private set; } = DictationState.Idle;

    /// <summary>
    /// Measured from `_dictationStartedAt` on each tick rather than summed, so a late tick cannot
    /// make the clock drift.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DictationStatusText))]
    public partial TimeSpan DictationElapsed { get; private set; }

    /// <summary>
    /// Shared by every dictation message (microphone errors, rejections, upload failures, inserted
    /// or trimmed), so whichever step sets it last wins.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDictationNotice))]
    public partial string? DictationNotice { get; private set; }

    /// <summary>
    /// True only while `_retainedRecording` holds a clip that can be sent again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryDictationCommand))]
    public partial bool CanRetryDictation { get; private set; }

    /// <summary>
    /// Set by `InsertDictation` and cleared once the draft no longer matches what was inserted.
    /// </summary>
    [ObservableProperty]
    public partial bool CanUndoDictation { get; private set; }

    /// <summary>
    /// Only an access-denied start failure turns this on, so the notice can offer a link to the
    /// system microphone settings.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowMicrophoneSettings { get; private set; }

    /// <summary>
    /// Null falls back to the user's own language wherever a code is needed;
    /// `UpdateDictationLanguages` keeps it pointing at an offered option.
    /// </summary>
    [ObservableProperty]
    public partial DictationLanguageOption? SelectedDictationLanguage { get; set; }

    public bool HasDictationLanguageChoice => DictationLanguages.Count > 1;

    public bool HasDictationNotice => DictationNotice is not null;

    public bool IsDictating => DictationState == DictationState.Recording;

    public bool IsRecognizingDictation => DictationState == DictationState.Recognizing;

    public bool ShowDictationRow => DictationState is DictationState.Recording or DictationState.Recognizing;

    // Offered exactly where the composer is editable.
    public bool OffersDictation => CanCompose;

    /// <summary>
    /// Also requires the shared recorder to be idle, so a second conversation cannot start while
    /// another holds the microphone.
    /// </summary>
    public bool CanStartDictation =>
        CanCompose && DictationState == DictationState.Idle && _context.DictationOffReason is null &&
        !_context.Recorder.IsRecording;

    /// <summary>
    /// When dictation is switched off the reason itself is the tooltip; otherwise it names the
    /// language that will be used.
    /// </summary>
    public string DictationToolTip =>
        _context.DictationOffReason is { } reason
            ? reason
            : L.DictationToolTip(L.LanguageName(SelectedDictationLanguage?.Code ?? _context.Me.Language));

    /// <summary>
    /// Counts up until `DictationCountdown`, then counts down to `MaxDictation`; `Min` keeps the
    /// remainder from going negative, so an elapsed time past the limit shows zero remaining.
    /// </summary>
    public string DictationStatusText => DictationState switch
    {
        DictationState.Recording =>
            DictationElapsed >= DictationCountdown
                ? L.DictationRemaining(BelvoLorApi.MaxDictation - Min(DictationElapsed, BelvoLorApi.MaxDictation))
                : L.DictationRecording(DictationElapsed),
        DictationState.Recognizing => L.DictationRecognizing,
        _ => string.Empty
    };

    /// <summary>
    /// True while anything is in progress or a retryable clip is still held.
    /// </summary>
    private bool HasPendingDictation => DictationState != DictationState.Idle || _retainedRecording is not null;

    /// <summary>
    /// Acquires the microphone and enters Recording; on a recorder failure it returns to Idle with
    /// a notice chosen by the failure kind.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartDictation))]
    private async Task StartDictationAsync()
    {
        if (!CanStartDictation)
            return;

        // A new generation makes any older Finish, Recognize or tick callback drop its result.
        int generation = ++_dictationGeneration;
        // Starting a fresh clip throws away any clip kept for retry, so Retry cannot later send
        // audio the user has replaced.
        DiscardRetainedRecording();
        DictationNotice = null;
        ShowMicrophoneSettings = false;
        // Starting disables the start command until the await completes, so a double click cannot
        // open the recorder twice.
        DictationState = DictationState.Starting;

        try
        {
            await _context.Recorder.StartAsync();
        }
        catch (AudioRecorderException error)
        {
            // A failure for a start that was already cancelled or replaced must not overwrite the
            // newer state.
            if (generation != _dictationGeneration)
                return;

            DictationState = DictationState.Idle;
            DictationNotice = error.Failure switch
            {
                AudioRecorderFailure.NoDevice => L.DictationNoDevice,
                AudioRecorderFailure.AccessDenied => L.DictationAccessDenied,
                _ => L.DictationMicrophoneFailed
            };
            // Only access denied gets the settings link; no device or other failures only explain.
            ShowMicrophoneSettings = error.Failure == AudioRecorderFailure.AccessDenied;
            return;
        }

        // The user may have switched conversations or the shell may have closed while the microphone was starting.
        // Never leave the microphone held by an invisible conversation.
        if (generation != _dictationGeneration || _lifetime.IsCancellationRequested)
        {
            await _context.Recorder.CancelAsync();
            return;
        }

        // From here on Cancel and Finish know they must unsubscribe; `ReleaseMicrophone` undoes
        // both lines.
        _holdsMicrophone = true;
        _context.Recorder.DeviceLost += OnMicrophoneLost;
        _dictationStartedAt = _context.Time.GetUtcNow();
        DictationElapsed = TimeSpan.Zero;
        DictationState = DictationState.Recording;
        // Passes the generation so the tick loop ends by itself once this dictation is replaced.
        ScheduleDictationTick(generation);
    }

    /// <summary>
    /// Stops the recorder, rejects unusable clips and sends the rest for recognition.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDictating))]
    private async Task FinishDictationAsync()
    {
        if (DictationState != DictationState.Recording)
            return;

        // Read without incrementing: a Cancel during the stop will increment it and the checks
        // below will see the mismatch.
        int generation = _dictationGeneration;
        // Captured before awaiting, so changing the language picker while the recorder shuts down
        // does not affect this clip.
        string language = SelectedDictationLanguage?.Code ?? _context.Me.Language;
        DictationState = DictationState.Recognizing;

        AudioRecording recording;
        try
        {
            recording = await _context.Recorder.StopAsync();
        }
        catch (AudioRecorderException)
        {
            // Released whatever the generation, because the recorder stopped either way and the
            // event handler must not stay attached.
            ReleaseMicrophone();
            if (generation == _dictationGeneration)
            {
                DictationState = DictationState.Idle;
                DictationNotice = L.DictationMicrophoneFailed;
            }
            return;
        }

        // The recorder has stopped, so `DeviceLost` is no longer relevant for this clip.
        ReleaseMicrophone();
        if (generation != _dictationGeneration)
        {
            // The conversation changed or the draft was cleared while the recorder was shutting down. Nothing may be
            // inserted into whatever conversation is now on screen.
            recording.Clear();
            return;
        }

        // Length is checked before loudness: a clip shorter than `MinDictation` gets the too-short
        // notice even if loud, and a long enough clip whose `Peak` is below 500 gets the silent
        // notice.
        string? rejection = recording.Duration < BelvoLorApi.MinDictation
            ? L.DictationTooShort
            : recording.Peak < 500
                ? L.DictationSilent
                : null;

        if (rejection is not null)
        {
            // Too short or silent: say so, discard the clip and keep the draft untouched.
            recording.Clear();
            DictationState = DictationState.Idle;
            DictationNotice = rejection;
            return;
        }

        // State stays Recognizing through the upload; `RecognizeAsync` sets Idle when it finishes.
        await RecognizeAsync(recording, language, generation);
    }

    /// <summary>
    /// Aborts whatever stage is running: the generation bump voids pending results, the upload is
    /// cancelled, the microphone is released and the retained clip is dropped.
    /// </summary>
    [RelayCommand]
    public void CancelDictation()
    {
        // Read before the state is reset, because it decides below whether the notice is cleared.
        bool wasActive = DictationState != DictationState.Idle;
        // Bumped unconditionally, so even a Start still awaiting the recorder will see the
        // mismatch and cancel the recorder itself.
        _dictationGeneration++;
        _dictationUpload?.Cancel();
        _dictationUpload = null;

        // Only a dictation that reached Recording holds the microphone; a Starting one is cleaned
        // up by `StartDictationAsync` after its await.
        if (_holdsMicrophone)
        {
            ReleaseMicrophone();
            _ = _context.Recorder.CancelAsync();
        }

        DiscardRetainedRecording();
        DictationState = DictationState.Idle;
        DictationElapsed = TimeSpan.Zero;
        // When nothing was active the current notice, such as a rejection or an inserted message,
        // stays visible.
        if (wasActive)
            DictationNotice = null;
    }

    // Re-uploads a retained recording that failed transiently. Nothing is inserted until a transcript comes back.
    [RelayCommand(CanExecute = nameof(CanRetryDictation))]
    private async Task RetryDictationAsync()
    {
        // Needs a retained clip and language and an idle state; otherwise Retry does nothing.
        if (_retainedRecording is not { } recording ||
            _retainedLanguage is not { } language || DictationState != DictationState.Idle)
            return;

        // Checked before the clip is taken, so a paused workspace leaves it available for a later
        // retry.
        if (_context.IsPaused)
        {
            DictationNotice = L.DictationPaused;
            return;
        }

        // Cleared before the await so the same clip cannot be uploaded twice; `RecognizeAsync`
        // puts it back if this attempt fails transiently again.
        _retainedRecording = null;
        CanRetryDictation = false;
        DictationState = DictationState.Recognizing;
        // A new generation, so a Cancel during this retry discards its result.
        await RecognizeAsync(recording, language, ++_dictationGeneration);
    }

    [RelayCommand]
    private void UndoDictation()
    {
        // Restores only when the draft is still exactly the inserted text; any edit since then
        // makes undo a no-op.
        if (_draftBeforeDictation is not { } before || DraftText != _draftAfterDictation)
            return;

        // Cleared before `DraftText` is assigned, so `OnDraftChangedForDictation` finds no pending
        // insertion to compare against.
        _draftBeforeDictation = _draftAfterDictation = null;
        CanUndoDictation = false;
        DraftText = before;
        DictationNotice = null;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissDictationNotice()
    {
        DictationNotice = null;
        ShowMicrophoneSettings = false;
        CanUndoDictation = false;
        _draftBeforeDictation = _draftAfterDictation = null;
        DiscardRetainedRecording();
    }

    [RelayCommand]
    private void OpenMicrophoneSettings()
    {
        // Opening links is optional in the context, so with no launcher this does nothing.
        _context.Links?.Open(UrlLauncher.WindowsMicrophoneSettings);
    }

    /// <summary>
    /// Uploads a clip, then on the current generation sets Idle, keeps or clears the audio, inserts
    /// the transcript and shows the resulting notice; `keep` records whether a failure is transient
    /// enough to retry.
    /// </summary>
    private async Task RecognizeAsync(AudioRecording recording, string language, int generation)
    {
        DictationNotice = null;
        // Linked to `_lifetime`, so closing the view also cancels the upload, while
        // `CancelDictation` can cancel just this one through `_dictationUpload`.
        var upload = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        Dictation? result = null;
        string? notice = null;

        try
        {
            // Stored so `CancelDictation` can reach the in-flight upload.
            _dictationUpload = upload;
            CancellationToken token = upload.Token;
            bool keep = false;

            try
            {
                // Checked here as well as in Retry, because Finish can reach this point while the
                // workspace is paused.
                if (_context.IsPaused)
                {
                    // The workspace is paused; keep the audio so it can be retried later.
                    notice = L.DictationPaused;
                    keep = true;
                }
                else
                {
                    // The first catch below only takes cancellations of this upload; any other
                    // `TaskCanceledException` falls to the timeout branch.
                    result = await _context.Api.DictateAsync(Id, recording.Wav, recording.Duration, language, token);
                }
            }
            catch (OperationCanceledException) when (upload.IsCancellationRequested)
            {
                // Cancelled on purpose; the generation check below discards the clip.
            }
            catch (TaskCanceledException)
            {
                // A timeout keeps the recording so it can be retried.
                notice = L.DictationTimeout;
                keep = true;
            }
            catch (HttpRequestException)
            {
                notice = L.DictationOffline;
                keep = true;
            }
            catch (ApiException error)
            {
                (notice, keep) = OnDictationError(error);
            }
            catch (SessionExpiredException)
            {
                // The app handles sign-out; the recording is discarded below.
            }
            finally
            {
                // Only clears its own source; a newer upload started meanwhile keeps its
                // registration.
                if (ReferenceEquals(_dictationUpload, upload))
                    _dictationUpload = null;
            }

            // A stale result is discarded locally.
            if (generation != _dictationGeneration || _lifetime.IsCancellationRequested)
            {
                // A stale clip is cleared and the state is left to whichever action replaced it.
                recording.Clear();
                return;
            }

            // Set before the transcript is inserted, so `CanStartDictation` and the rest are
            // current when the draft changes.
            DictationState = DictationState.Idle;
            if (keep)
            {
                // Kept so a transient failure can be retried without re-recording the sentence.
                _retainedRecording = recording;
                _retainedLanguage = language;
                CanRetryDictation = true;
            }
            else
            {
                recording.Clear();
            }

            // Null when no upload ran or it failed; then only the notice matters.
            if (result is not null)
            {
                // Whitespace-only transcripts become empty after trimming and are reported as
                // unintelligible instead of being inserted.
                string text = result.Text.Trim();
                if (text.Length == 0)
                {
                    // An empty transcript means nothing intelligible was heard.
                    notice = L.DictationUnintelligible;
                }
                else
                {
                    InsertDictation(text);
                }

            }

            // A null notice leaves the one set by `InsertDictation` in place; error cases that
            // report through the context return null here too.
            if (notice is not null)
                DictationNotice = notice;
            // Raised because the retained clip and state both changed.
            OnPropertyChanged(nameof(HasPendingSends));
        }
        finally
        {
            // Disposed on every path, including the stale return above.
            upload.Dispose();
        }
    }

    /// <summary>
    /// Maps an API error to a notice and whether the clip is worth keeping; codes that switch
    /// dictation off or are reported through the context return a null notice, so `RecognizeAsync`
    /// shows nothing of its own.
    /// </summary>
    private (string Notice, bool KeepRecording) OnDictationError(ApiException error)
    {
        // Every API error is observed before it is classified.
        _context.Observe(error);

        switch (error.Code)
        {
            case "ERR_VOICE_NOT_IN_PLAN" or "ERR_VOICE_QUOTA":
                string message = error.Code == "ERR_VOICE_QUOTA" ? L.DictationQuota : L.DictationNotInPlan;
                // Quota and plan errors lock the feature and switch the control off with the
                // matching message, so Start stays disabled after this.
                _context.Lock("dictation");
                _context.SwitchOffDictation(message);
                _context.Report(new PlanRestrictionException(message));
                return (null!, false);

            case "ERR_VOICE_UNAVAILABLE":
                // Switch the control off immediately rather than waiting for the server flag to arrive.
                _context.SwitchOffDictation(L.DictationUnavailable);
                return (L.DictationUnavailable, false);

            case "ERR_VOICE_FAILED":
                // A generic recognition failure is treated as transient and the clip is kept for
                // Retry.
                return (L.DictationFailed, true);

            case "ERR_RATE_LIMIT_UNAVAILABLE":
                // Busy is also transient; the clip is kept.
                return (L.DictationBusy, true);

            case "ERR_VOICE_UNINTELLIGIBLE":
                return (L.DictationUnintelligible, false);

            case "ERR_VOICE_TOO_SHORT":
                return (L.DictationTooShort, false);

            case "ERR_VOICE_TOO_LONG":
                return (L.DictationTooLong, false);

            case "ERR_VOICE_TOO_LARGE":
                return (L.DictationTooLarge, false);

            case "ERR_VOICE_NO_AUDIO" or "ERR_VOICE_BAD_FORMAT":
                return (L.DictationBadAudio, false);

            case "ERR_NOT_FOUND" or "ERR_INVALID_ID":
                // The conversation is no longer reachable; the recording is not kept.
                return (L.DictationGone, false);

            case "ERR_TENANT_READONLY":
                // The whole tenant is read only, not this conversation.
                _context.Report(error);
                return (null!, false);

            default:
                // Rate limited: keep the clip so it can be retried.
                if (error.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    return (L.DictationRateLimited, true);

                // A refusal without a known code switches the control off.
                if (IsRefused(error))
                {
                    _context.SwitchOffDictation(L.DictationNotAllowed);
                    _context.Report(error);
                    return (null!, false);
                }

                // Any other error uses the generic description, keeping the clip only for server
                // errors, so a 503 keeps it and a 400 does not.
                return (ApiErrorText.Describe(error).Message, (int)error.StatusCode >= 500);
        }
    }

    /// <summary>
    /// Appends the transcript to the draft, trims to `MaxMessageLength` and records the before and
    /// after drafts for undo.
    /// </summary>
    private void InsertDictation(string text)
    {
        string draft = DraftText;
        // A single space is added only when the draft does not already end in whitespace: "Hello"
        // plus "world" gives "Hello world", and "Hello " plus "world" gives "Hello world" as well.
        string result = draft.Length == 0
            ? text
            : draft + (char.IsWhiteSpace(draft[^1]) ? string.Empty : " ") + text;

        // The whole combined text is trimmed, so the end of the transcript is dropped when the
        // draft is near the limit.
        bool truncated = result.Length > BelvoLorApi.MaxMessageLength;
        if (truncated)
            result = result[..BelvoLorApi.MaxMessageLength];

        // Both snapshots are set before `DraftText`, so `OnDraftChangedForDictation` sees the new
        // value equal to the after-snapshot and keeps the undo.
        _draftBeforeDictation = draft;
        _draftAfterDictation = result;
        DraftText = result;
        CanUndoDictation = true;
        DictationNotice = truncated ? L.DictationTrimmed : L.DictationInserted;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    // Undo is offered only while the draft is still exactly what insertion produced. Editing afterwards means the
    // user has moved on from the dictated text, so restoring silently would be wrong.
    private void OnDraftChangedForDictation(string value)
    {
        // Returns early when no insertion is pending or when the change is the insertion itself.
        if (_draftAfterDictation is null || value == _draftAfterDictation)
            return;

        _draftBeforeDictation = _draftAfterDictation = null;
        CanUndoDictation = false;
        DictationNotice = null;
    }

    /// <summary>
    /// Each tick schedules the next one while the same dictation is still recording; the chain ends
    /// on a generation change, a state change, or the limit.
    /// </summary>
    private void ScheduleDictationTick(int generation)
    {
        _ = AfterAsync(DictationTick, () =>
        {
            // A tick for a cancelled or finished dictation simply stops the chain.
            if (generation != _dictationGeneration || DictationState != DictationState.Recording)
                return;

            // Elapsed comes from the context's clock, which keeps the limit check consistent with
            // `_dictationStartedAt`.
            TimeSpan elapsed = _context.Time.GetUtcNow() - _dictationStartedAt;
            if (elapsed >= BelvoLorApi.MaxDictation)
            {
                // Stop at the limit rather than recording past it. This is the same path the Done button takes, so
                // the clip is submitted rather than discarded.
                DictationElapsed = elapsed;
                _ = FinishDictationAsync();
                return;
            }

            // Scheduled before the elapsed property is raised, so the chain continues even if a
            // handler of that change throws.
            ScheduleDictationTick(generation);
            DictationElapsed = elapsed;
        });
    }

    /// <summary>
    /// The recorder may raise this from another thread, so the work is posted to the UI dispatcher.
    /// </summary>
    private void OnMicrophoneLost(object? sender, EventArgs e)
    {
        _context.Ui.Post(() =>
        {
            // Checked on the UI thread; if Done or Cancel ran first there is nothing to stop.
            if (DictationState != DictationState.Recording)
                return;

            // `CancelDictation` clears the notice because dictation was active, so the device-lost
            // message must be set after it.
            CancelDictation();
            DictationNotice = L.DictationDeviceLost;
        });
    }

    /// <summary>
    /// Idempotent: only the first call after Start unsubscribes, so Cancel and Finish can both call
    /// it.
    /// </summary>
    private void ReleaseMicrophone()
    {
        if (!_holdsMicrophone)
            return;

        _holdsMicrophone = false;
        _context.Recorder.DeviceLost -= OnMicrophoneLost;
    }

    /// <summary>
    /// Clears the audio buffer as well as the references, so a discarded clip is not kept in
    /// memory.
    /// </summary>
    private void DiscardRetainedRecording()
    {
        _retainedRecording?.Clear();
        _retainedRecording = null;
        _retainedLanguage = null;
        CanRetryDictation = false;
    }

    private void NotifyDictationStates()
    {
        // The microphone must not keep recording once the workspace is read only or dictation is switched off.
        if (DictationState is DictationState.Starting or DictationState.Recording &&
            (_context.IsReadOnly || _context.DictationOffReason is not null))
            CancelDictation();

        // The language list depends on the conversation's detected or preferred visitor language,
        // so it is rebuilt whenever states are refreshed.
        UpdateDictationLanguages();

        OnPropertyChanged(nameof(OffersDictation));
        OnPropertyChanged(nameof(CanStartDictation));
        OnPropertyChanged(nameof(DictationToolTip));
        StartDictationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Offers the user's own language first and, when known and different, the visitor's language
    /// as a second option.
    /// </summary>
    private void UpdateDictationLanguages()
    {
        string own = _context.Me.Language;
        // A language detected by translation wins over the visitor's stated preference.
        string? translated = Conversation?.TranslationDetectedSource;

        // A preferred tag is cut to its primary subtag and lower-cased, so "pt-BR" or "PT_br"
        // become "pt", and is used only if `IsLanguageCode` accepts it.
        string? other = translated is { Length: > 0 } && MessageTranslations.IsLanguageCode(translated)
            ? translated
            : Conversation?.VisitorPreferredLanguage?.Split('-', '_')[0].ToLowerInvariant() is { } preferred &&
              MessageTranslations.IsLanguageCode(preferred)
                ? preferred
                : null;

        // Own language "en" with other "pt" gives ["en", "pt"]; other "en" or none gives ["en"].
        string[] codes = other is null || other == own
            ? [own]
            : [own, other];

        // The list is rebuilt only when the codes change, so an unchanged list keeps its option
        // instances and the picker keeps its selection.
        if (!codes.SequenceEqual(DictationLanguages.Select(o => o.Code)))
        {
            DictationLanguages = codes.Select((code, i) =>
                new DictationLanguageOption(code, L.DictationLanguageOption(code, i > 0))).ToList();
            OnPropertyChanged(nameof(DictationLanguages));
            OnPropertyChanged(nameof(HasDictationLanguageChoice));
        }

        // Keep the chosen language while it is offered; otherwise fall back to the user's own language.
        DictationLanguageOption selected = DictationLanguages.FirstOrDefault(o => o.Code == _dictationLanguageCode)
                                         ?? DictationLanguages[0];
        // Assigned only when it differs, which avoids raising a property change on every refresh.
        if (!Equals(SelectedDictationLanguage, selected))
            SelectedDictationLanguage = selected;
    }

    /// <summary>
    /// Used by `DictationStatusText` to clamp the elapsed time to the limit.
    /// </summary>
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a <= b ? a : b;
}
