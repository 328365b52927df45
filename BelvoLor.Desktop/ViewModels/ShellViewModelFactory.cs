/*
 * Captures twelve dependencies once and passes these same instances to each new ShellViewModel it
 * builds. Because Create takes no arguments, every shell from one factory receives an identical
 * set of services.
 */
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;
using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels;

// Centralises ShellViewModel construction so every caller wires it the same way.
public sealed class ShellViewModelFactory
{
    private readonly BelvoLorApi _api;
    private readonly FileServices _files;
    private readonly NotificationServices _notifications;
    private readonly AuthSession _session;
    private readonly IAppSettingsStore _settings;
    private readonly IUrlLauncher _urlLauncher;
    private readonly RealtimeClientFactory _realtimeFactory;
    private readonly IUserActivityMonitor _activity;
    private readonly IClipboardService _clipboard;
    private readonly IAudioRecorder _recorder;
    /// <summary>
    /// This one AboutViewModel instance goes to every shell the factory creates. Any state it holds
    /// is therefore shared between those shells rather than rebuilt for each.
    /// </summary>
    private readonly AboutViewModel _about;
    private readonly PolicySettings _policies;

    public ShellViewModelFactory(
        BelvoLorApi api,
        FileServices files,
        NotificationServices notifications,
        AuthSession session,
        IAppSettingsStore settings,
        IUrlLauncher urlLauncher,
        RealtimeClientFactory realtimeFactory,
        IUserActivityMonitor activity,
        IClipboardService clipboard,
        IAudioRecorder recorder,
        AboutViewModel about,
        PolicySettings policies)
    {
        _api = api;
        _files = files;
        _notifications = notifications;
        _session = session;
        _settings = settings;
        _urlLauncher = urlLauncher;
        _realtimeFactory = realtimeFactory;
        _activity = activity;
        _clipboard = clipboard;
        _recorder = recorder;
        _about = about;
        _policies = policies;
    }

    /// <summary>
    /// Each call returns a new ShellViewModel, and the factory keeps no reference to it. The caller
    /// owns the shell's lifetime.
    /// </summary>
    public ShellViewModel Create() => new(
        _api,
        _files,
        _notifications,
        _session,
        _settings,
        _urlLauncher,
        _realtimeFactory,
        _activity,
        _clipboard,
        _recorder,
        _about,
        _policies);
}
