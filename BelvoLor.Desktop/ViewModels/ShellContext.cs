using System.Diagnostics;
using System.Net;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// What every section of one signed-in shell shares: the client and the services, who the agent
/// is, the lists every conversation draws from, and what the workspace allows right now. A
/// capability that the server takes away (a plan lock, a read-only workspace, a switched-off
/// copilot or dictation) is taken away for all sections at once and announced through
/// <see cref="CapabilitiesChanged"/>.
/// </summary>
public sealed class ShellContext
{
    private readonly HashSet<string> _locked = new(StringComparer.Ordinal);
    private DateTimeOffset? _pausedUntil;

    /// <param name="links">Opens web addresses; null where nothing may be opened.</param>
    /// <param name="membership">The agent's seat in the shown workspace; a lite seat only reads.</param>
    public ShellContext(BelvoLorApi api, FileServices files, NotificationServices notifications,
        IUrlLauncher? links, IClipboardService clipboard, IAudioRecorder recorder, PolicySettings policies,
        OwnIdentity me, TenantMembership? membership)
    {
        Api = api;
        Transfer = files.Transfer;
        Dialogs = files.Dialogs;
        Downloads = files.Downloads;
        Launcher = files.Launcher;
        Ui = notifications.Ui;
        Time = notifications.Time;
        Links = links;
        Clipboard = clipboard;
        Recorder = recorder;
        Me = me;
        IsLiteSeat = string.Equals(membership?.SeatType, "lite", StringComparison.OrdinalIgnoreCase);
        DictationOffReason = policies.AllowDictation == false ? L.DictationOffByPolicy : null;
        CannedResponses = new(api.GetCannedResponsesAsync);
        TeamMembers = new(api.GetTeamMembersAsync);
        Departments = new(api.GetDepartmentsAsync);
        KnowledgeBase = new KnowledgeBaseStore(this);
        NotificationPreferences = new NotificationPreferencesStore(this);
    }

    public BelvoLorApi Api { get; }

    public TimeProvider Time { get; }

    public IUiDispatcher Ui { get; }

    public FileTransferClient Transfer { get; }

    public IFileDialogs Dialogs { get; }

    public DownloadStore Downloads { get; }

    /// <summary>Opens downloaded files with the system.</summary>
    public UrlLauncher Launcher { get; }

    public IUrlLauncher? Links { get; }

    public IClipboardService Clipboard { get; }

    public IAudioRecorder Recorder { get; }

    public OwnIdentity Me { get; }

    public ImagePreviewCache ImagePreviews { get; } = new();

    public KnowledgeBaseStore KnowledgeBase { get; }

    public NotificationPreferencesStore NotificationPreferences { get; }

    public CachedList<CannedResponse> CannedResponses { get; }

    public CachedList<TeamMember> TeamMembers { get; }

    public CachedList<Department> Departments { get; }

    /// <summary>A lite seat, or a read-only workspace: everything can be seen, nothing changed.</summary>
    public bool IsReadOnly => IsLiteSeat || IsTenantReadOnly;

    /// <summary>The server answered that the whole workspace is read-only.</summary>
    public bool IsTenantReadOnly { get; private set; }

    public bool IsLiteSeat { get; }

    /// <summary>The server answered that file uploads are off in this workspace.</summary>
    public bool UploadsDisabled { get; private set; }

    /// <summary>The copilot is locked: not in the plan, out of quota, or no AI set up.</summary>
    public bool CopilotDisabled { get; private set; }

    /// <summary>The copilot lock is there because the workspace has no AI set up.</summary>
    public bool IsCopilotLockedForMissingAi { get; private set; }

    /// <summary>Why dictation is off for this shell, in the user's words; null while it is on.</summary>
    public string? DictationOffReason { get; private set; }

    /// <summary>The server asked to slow down (HTTP 429 with Retry-After): background loads wait
    /// until that time has passed.</summary>
    public bool IsPaused => _pausedUntil is { } until && Time.GetUtcNow() < until;

    /// <summary>Raised when a lock or a capability flag changed.</summary>
    public event EventHandler? CapabilitiesChanged;

    /// <summary>Raised with each failure the user should see; the shell shows it as its error
    /// banner (<see cref="ApiErrorText.Describe"/>).</summary>
    public event EventHandler<Exception>? Reported;

    /// <summary>Whether a feature area (an <c>AppAreas</c> key such as "tickets") is locked.</summary>
    public bool IsLocked(string area) => _locked.Contains(area);

    /// <summary>Locks a feature area for the rest of this shell, e.g. after "not in your plan".</summary>
    public void Lock(string area)
    {
        if (_locked.Add(area))
            CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void LockCopilot(bool aiNotConfigured)
    {
        if (CopilotDisabled && IsCopilotLockedForMissingAi == aiNotConfigured) return;
        CopilotDisabled = true;
        IsCopilotLockedForMissingAi = aiNotConfigured;
        CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SwitchOffDictation(string reason)
    {
        if (DictationOffReason == reason) return;
        DictationOffReason = reason;
        CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A failure the user should see: shown in the shell's error banner.</summary>
    public void Report(Exception exception)
    {
        Learn(exception);
        Reported?.Invoke(this, exception);
    }

    /// <summary>A failure only worth noting: traced, never shown.</summary>
    public void Observe(Exception exception)
    {
        Learn(exception);
        Trace.TraceInformation($"Observed {ErrorTraceClassifier.Classify(exception)} failure: {exception.GetType().Name}");
    }

    /// <summary>What a failure says about the workspace holds for every section.</summary>
    private void Learn(Exception exception)
    {
        if (exception is not ApiException apiError) return;
        if (apiError is { StatusCode: HttpStatusCode.TooManyRequests, RetryAfter: { } wait })
            _pausedUntil = Time.GetUtcNow() + wait;
        else if (apiError.Code == ApiErrorCodes.TenantReadOnly && !IsTenantReadOnly)
        {
            IsTenantReadOnly = true;
            CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
        }
        else if (apiError.Code == ApiErrorCodes.FileUploadsDisabled && !UploadsDisabled)
        {
            UploadsDisabled = true;
            CapabilitiesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// A list loaded once and then kept for the whole shell (canned responses, team members,
/// departments). Callers asking at the same time share one request; a failed load is not kept,
/// so the next call asks again; <see cref="Invalidate"/> makes the next call reload.
/// </summary>
public sealed class CachedList<T>(Func<CancellationToken, Task<IReadOnlyList<T>>> load)
{
    private Task? _loading;
    private int _generation;

    /// <summary>The last list loaded; empty before the first load, kept while a reload runs.</summary>
    public IReadOnlyList<T> Items { get; private set; } = [];

    public Task GetAsync()
    {
        if (_loading is { IsFaulted: false, IsCanceled: false })
            return _loading;
        return _loading = LoadAsync(_generation);
    }

    public void Invalidate()
    {
        _generation++;
        _loading = null;
    }

    private async Task LoadAsync(int generation)
    {
        var items = await load(CancellationToken.None);
        // A load that was invalidated while it ran does not overwrite a newer one.
        if (generation == _generation)
            Items = items;
    }
}
