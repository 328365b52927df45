using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>The About screen that doubles as the update checker.
/// See <see cref="UpdateState"/> for why one screen covers both.</summary>
public sealed partial class AboutViewModel : ViewModelBase
{
    /// <summary>How long an automatic check counts as fresh, so launching the app repeatedly
    /// does not hit the update feed every time.</summary>
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromDays(7);

    readonly UpdateMode _mode;
    readonly TimeProvider _time;
    readonly DiagnosticsPackage? _diagnostics;
    readonly IFileDialogs? _dialogs;
    readonly IUpdateService _updates;
    readonly IUrlLauncher _urls;
    readonly IUiDispatcher _ui;
    readonly IAppSettingsStore _settings;
    readonly Func<Task> _prepareExit;
    readonly Action _exitApp;

    AvailableUpdate? _available;
    CancellationTokenSource? _running;

    public AboutViewModel(IUpdateService updates, IUrlLauncher urls, IUiDispatcher ui,
        IAppSettingsStore settings, Func<Task> prepareExit, Action exitApp, string? version = null,
        UpdateMode mode = UpdateMode.Enabled, DiagnosticsPackage? diagnostics = null,
        IFileDialogs? dialogs = null, TimeProvider? time = null)
    {
        _mode = mode;
        _time = time ?? TimeProvider.System;
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _updates = updates;
        _urls = urls;
        _ui = ui;
        _settings = settings;
        _prepareExit = prepareExit;
        _exitApp = exitApp;
        CheckOnStart = settings.Settings.CheckUpdatesOnStart;
        VersionText = L.AboutVersion(version ?? AppVersion.Current);
        // NotInstalled wins over Managed: a run that cannot update at all reports that, whatever
        // the mode says.
        State = !updates.CanUpdate ? UpdateState.NotInstalled
            : mode == UpdateMode.Disabled ? UpdateState.Managed
            : UpdateState.Idle;
    }

    public string VersionText { get; }

    /// <summary>Can this run look for an update at all.</summary>
    public bool CanUpdate => _updates.CanUpdate && _mode != UpdateMode.Disabled;

    /// <summary>Whether an update is only announced here and installed by something else.</summary>
    public bool InstallsByIt => _mode == UpdateMode.NotifyOnly;

    [ObservableProperty] bool _checkOnStart;
    [ObservableProperty] public partial bool IsOpen { get; private set; }

    [NotifyPropertyChangedFor(nameof(StatusText), nameof(HasStatus), nameof(CanCheck),
        nameof(CanInstall), nameof(IsBusy), nameof(HasUpdateHint), nameof(ShowProgress),
        nameof(ShowSpinner), nameof(IsFailed), nameof(MenuText), nameof(ShowCheckButton), nameof(HasReleaseNotes), nameof(ReleaseNotes))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(InstallCommand))]
    [ObservableProperty] public partial UpdateState State { get; private set; }

    /// <summary>0..100, meaningful only while downloading.</summary>
    [ObservableProperty] public partial int Progress { get; private set; }

    /// <summary>The version found, or <c>null</c> until a check finds one.</summary>
    public string? AvailableVersion => _available?.Version;

    /// <summary>The release notes for the update found, in the UI language.</summary>
    public string ReleaseNotes => _available?.NotesFor(L.IsGerman) ?? string.Empty;

    /// <summary>Whether there is anything worth showing — the notes are optional.</summary>
    public bool HasReleaseNotes => State == UpdateState.Available && ReleaseNotes.Length > 0;

    /// <summary>The hint line under the version, empty for the plain idle state.</summary>
    public string StatusText => State switch
    {
        UpdateState.NotInstalled => L.AboutNotInstalled,
        UpdateState.Checking => L.AboutChecking,
        UpdateState.UpToDate => L.AboutUpToDate,
        UpdateState.Available => InstallsByIt
            ? L.AboutUpdateAvailableByIt(_available?.Version ?? string.Empty)
            : L.AboutUpdateAvailable(_available?.Version ?? string.Empty),
        UpdateState.Managed => L.AboutUpdatesManaged,
        UpdateState.Downloading => L.AboutDownloading(Progress),
        UpdateState.Restarting => L.AboutRestarting,
        UpdateState.DemoInstalled => L.AboutDemoInstalled,
        UpdateState.Failed => L.AboutCheckFailed,
        UpdateState.Untrusted => L.AboutUntrusted,
        _ => string.Empty,
    };

    public bool HasStatus => StatusText.Length > 0;
    public bool IsFailed => State is UpdateState.Failed or UpdateState.Untrusted;

    /// <summary>While true the window ignores Escape, so a download is not cut off by a stray key.</summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Restarting;
    public bool ShowProgress => State == UpdateState.Downloading;
    public bool ShowSpinner => State is UpdateState.Checking or UpdateState.Restarting;
    /// <summary>
    /// Checking, Downloading and Restarting are left out, as is Available unless another tool
    /// installs, so a second run cannot start on top of one still going; CheckCommand follows the
    /// same rule.
    /// </summary>
    public bool CanCheck => CanUpdate && State is UpdateState.Idle or UpdateState.UpToDate or UpdateState.DemoInstalled or UpdateState.Failed or UpdateState.Untrusted
        // When another tool installs, a found version can still be checked again.
        || CanUpdate && InstallsByIt && State == UpdateState.Available;
    public bool CanInstall => State == UpdateState.Available && !InstallsByIt;

    /// <summary>Whether there is anything to ask for at all, so a run that can only be managed
    /// elsewhere does not advertise a button it cannot use.</summary>
    public bool ShowCheckButton => CanUpdate && State != UpdateState.Restarting && !CanInstall;

    /// <summary>Whether a version is waiting, which is what turns up in the bottom left corner.</summary>
    public bool HasUpdateHint => State == UpdateState.Available;

    /// <summary>What the opener under the About button says — the button itself stays put.</summary>
    public string MenuText => HasUpdateHint ? L.AboutMenuUpdate : L.AboutTitle;

    [RelayCommand]
    void Open()
    {
        // Clear the last save result and make the view re-read the file list, which has no change
        // notification of its own, each time the window opens.
        DiagnosticsStatus = null;
        OnPropertyChanged(nameof(DiagnosticsContents));
        IsOpen = true;
    }

    public bool CanSaveDiagnostics => _diagnostics is not null && _dialogs is not null;

    public string DiagnosticsContents => _diagnostics is null
        ? string.Empty
        : L.DiagnosticsContains(string.Join(", ", _diagnostics.FileNames));

    [ObservableProperty] public partial string? DiagnosticsStatus { get; private set; }

    [RelayCommand]
    async Task SaveDiagnosticsAsync()
    {
        if (_diagnostics is null || _dialogs is null) return;

        var target = await _dialogs.SaveFileAsync(L.DiagnosticsFileName(DateTime.Now));
        // Null means the dialog was cancelled; the status line stays as it was.
        if (target is null) return;

        // A report that cannot be written is the commonest way to lose one: the folder moved, a
        // backup tool holds the file, the disk is full. Say so rather than closing quietly.
        try
        {
            // The stream is disposed even if Write throws, so a failed save does not keep the file
            // open. Exceptions other than the two caught below still propagate.
            await using (target.Stream)
                _diagnostics.Write(target.Stream);
            DiagnosticsStatus = L.DiagnosticsSaved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsStatus = L.DiagnosticsFailed;
        }
    }

    [RelayCommand]
    void Close() => IsOpen = false;

    partial void OnCheckOnStartChanged(bool value)
    {
        // Setting CheckOnStart in the constructor also lands here; this guard stops that from
        // saving settings that did not change.
        if (_settings.Settings.CheckUpdatesOnStart == value) return;
        _settings.Settings.CheckUpdatesOnStart = value;
        _settings.Save();
    }

    /// <summary>Looks once at launch, and only if Check on start is switched on.
    /// Quiet by design: the window is closed at the time, and an app that tells you about
    /// connection trouble you never asked it to check would be worse than not knowing.</summary>
    public async Task CheckInBackgroundAsync()
    {
        if (!CanUpdate || !CheckOnStart || State != UpdateState.Idle) return;

        // Read and write in UTC. A local string carries no offset, and reading one written
        // elsewhere would either go to the future or look a week older than it is.
        var now = _time.GetUtcNow();
        // Skip only when the last check is under a week old and not in the future. Checked 3 days
        // ago: skip. 8 days ago: check. A stored time 2 days ahead, say after the clock was set
        // back, counts as stale, so it cannot hold off checks indefinitely.
        if (LastCheck() is { } last && now - last < AutomaticCheckInterval && last <= now)
            return;

        await CheckCoreAsync(quiet: true);
    }

    /// <summary>
    /// Null when nothing is stored or the text does not parse, which makes the next launch check.
    /// </summary>
    DateTimeOffset? LastCheck()
    {
        // `AssumeUniversal` reads a string without an offset as UTC.
        return DateTimeOffset.TryParse(_settings.Settings.LastUpdateCheckUtc,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
    }

    [RelayCommand(CanExecute = nameof(CanCheck))]
    Task CheckAsync() => CheckCoreAsync(quiet: false);

    [RelayCommand(CanExecute = nameof(CanInstall))]
    async Task InstallAsync()
    {
        if (_available is not { } update) return;

        // Cancels whatever check or download was running; the local token lets this run tell later
        // whether it has been replaced.
        var cancel = StartNewRun();
        // Reset before the state changes, so the first status line reads 0 and not the previous
        // download's figure.
        Progress = 0;
        State = UpdateState.Downloading;
        try
        {
            // Progress is posted back to the UI thread; a post can land after the state has moved
            // on, which OnProgress ignores.
            await _updates.DownloadAsync(update, percent => _ui.Post(() => OnProgress(percent)),
                cancel.Token);
        }
        catch (Exception) when (!cancel.IsCancellationRequested)
        {
            State = UpdateState.Failed;
            return;
        }

        // Cancelled while the download was still going: nothing more to do.
        if (cancel.IsCancellationRequested)
            return;

        // A run that does not restart itself ends here and says the update is in place.
        if (!_updates.RestartsApp)
        {
            State = UpdateState.DemoInstalled;
            return;
        }

        // Busy from here on, so Escape and the buttons stay off while the app shuts down. Exit
        // preparation finishes before the update is handed over and the app ends.
        State = UpdateState.Restarting;
        await _prepareExit();
        _updates.ApplyAfterExit(update);
        _exitApp();
    }

    [RelayCommand]
    void OpenNotices() => _urls.Open(UrlLauncher.ThirdPartyNotices);

    /// <param name="quiet">On a failure keep the visible state as it was, and never show the
    /// failure screen. An automatic check at launch should not announce a network error the
    /// user did not ask about.</param>
    async Task CheckCoreAsync(bool quiet)
    {
        // Record the try rather than the success, including when the feed is down: a user who
        // is offline should not be asked to check again at every launch either.
        _settings.Settings.LastUpdateCheckUtc =
            _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture);
        _settings.Save();

        var cancel = StartNewRun();
        // Captured before Checking is set, so a quiet failure can put back exactly what was shown.
        var before = State;
        State = UpdateState.Checking;
        try
        {
            _available = await _updates.CheckAsync(throwOnError: !quiet, cancel.Token);
            // A replaced check leaves the screen to whichever run replaced it.
            if (cancel.IsCancellationRequested) return;
            // AvailableVersion is computed and not in the State notifications, so it is raised by
            // hand.
            OnPropertyChanged(nameof(AvailableVersion));
            State = _available is null ? UpdateState.UpToDate : UpdateState.Available;
        }
        // Before the generic arm below: this one is a different fault — an update that was
        // refused as untrusted — and hiding it behind "connection lost" would pitch the
        // user at their network cable when nothing would resolve there.
        catch (UntrustedUpdateException) when (!cancel.IsCancellationRequested)
        {
            // Drop any version found earlier, so nothing stale is shown or installed.
            _available = null;
            OnPropertyChanged(nameof(AvailableVersion));
            State = UpdateState.Untrusted;
        }
        catch (Exception) when (!cancel.IsCancellationRequested)
        {
            State = quiet ? before : UpdateState.Failed;
        }
    }

    void OnProgress(int percent)
    {
        // A late notification after cancel must not overwrite the screen of a check that
        // has since taken over.
        if (State != UpdateState.Downloading) return;
        // Keeps the figure in 0..100 whatever the service reports.
        Progress = Math.Clamp(percent, 0, 100);
        // StatusText embeds the percentage but is only notified along with State, so raise it
        // here.
        OnPropertyChanged(nameof(StatusText));
    }

    CancellationTokenSource StartNewRun()
    {
        _running?.Cancel();
        _running = new CancellationTokenSource();
        return _running;
    }
}
