using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Styling;
using Avalonia.Threading;
using BelvoLor.Client;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.Views;
using CompiledAvaloniaXaml;
using Microsoft.Extensions.DependencyInjection;
using Semi.Avalonia;

namespace BelvoLor.Desktop;

/// <summary>
/// The application. Semi.Avalonia is the base theme; the app's resources (colour tokens, sizes,
/// the default font) and its button themes sit in Resources, which are looked up before Semi's,
/// so they override its tokens; the style classes of the views get their look from AppStyles.
/// </summary>
public class App : Application
{
    private readonly ErrorTraceObserver? _errors;
    private readonly PolicySettings _policies;

    /// <summary>The theme alone, as the headless tests run it.</summary>
    public App() : this(null, new PolicySettings())
    {
    }

    internal App(ErrorTraceObserver? errors, PolicySettings policies)
    {
        _errors = errors;
        _policies = policies;
    }

    public override void Initialize()
    {
        // Semi's own texts (the file dialogs) in the app's language, not Semi's Chinese fallback.
        var semi = new SemiTheme { Locale = L.Culture };
        Styles.Add(semi);

        var theme = new ResourceDictionary();
        XamlIlPopulateTrampoline.Populate(null!, theme);
        Resources.MergedDictionaries.Add(theme);

        // AppButtonBase builds on Semi's own Button theme, taken from Semi before the app's
        // implicit Button theme is added.
        semi.TryGetResource(typeof(Button), null, out var semiButton);
        var buttons = new ResourceDictionary();
        ButtonThemes.AddButtonThemes(buttons, (ControlTheme)semiButton!);
        Resources.MergedDictionaries.Add(buttons);

        Styles.Add(new AppStyles());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _errors?.AttachDispatcher(Dispatcher.UIThread);
            if (_policies.Language is { } language)
            {
                L.SetLanguage(language);
                Styles.OfType<SemiTheme>().First().Locale = L.Culture;
            }

            var configuration = AppConfiguration.Current;
            var window = new MainWindow();
            var main = Compose(window, configuration, _policies, new JsonAppSettingsStore(), new FileTokenStore(),
                configuration.IsDemo ? new DemoApiHandler(TimeProvider.System) : null, TimeProvider.System, _errors,
                () => desktop.Shutdown());
            window.DataContext = main;
            desktop.MainWindow = window;
            _ = main.StartAsync();
            _ = main.About.CheckInBackgroundAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the program over its window: the client over its primary handler (the in-process
    /// demo server, or the network), the services, one About dialog for the whole run, and the
    /// window's view model with the sign-in.
    /// </summary>
    internal static MainWindowViewModel Compose(MainWindow window, AppConfiguration configuration,
        PolicySettings policies, IAppSettingsStore settings, ITokenStore tokens, DemoApiHandler? server,
        TimeProvider time, ErrorTraceObserver? errors, Action exit)
    {
        var ui = new AvaloniaUiDispatcher();
        var urls = new UrlLauncher();
        var dialogs = new AvaloniaFileDialogs(() => window);
        var options = new BelvoLorClientOptions
        {
            ApiBaseUrl = configuration.ApiBaseUrl,
            WebSocketUrl = configuration.WebSocketUrl,
        };
        var client = new ServiceCollection()
            .AddBelvoLorClient(options, tokens, server is null
                ? () => new SocketsHttpHandler
                {
                    DefaultProxyCredentials = policies.ProxyUseDefaultCredentials == true ? CredentialCache.DefaultCredentials : null,
                }
                : () => server, time)
            .BuildServiceProvider();
        var session = client.GetRequiredService<AuthSession>();
        IRealtimeTransportFactory transports = server is null
            ? new ClientWebSocketTransportFactory()
            : new DemoRealtimeTransportFactory(server);
        // The demo offers its one made-up version, so the check and the install can be gone through.
        IUpdateService updates = configuration.IsDemo
            ? new DemoUpdateService(time) { OffersUpdate = true }
            : new NotInstalledUpdateService();
        var mode = policies.UpdateMode ?? UpdateMode.Enabled;
        var diagnostics = new DiagnosticsPackage(ErrorFileTrace.DefaultDirectory, time, policies,
            new DiagnosticsFacts(AppVersion.Current, configuration.IsDemo ? "demo" : "portable", configuration.IsDemo,
                mode, L.LanguageCode, LogRealtime: false, LogApi: false, LogErrors: policies.ErrorLog == true));
        MainWindowViewModel? main = null;
        var about = new AboutViewModel(updates, urls, ui, settings,
            // Before an update restarts the app: the shell stops its realtime connection, a
            // rotated refresh token is stored, and the error trace is flushed.
            async () =>
            {
                main?.Shell?.Dispose();
                await session.WaitForPendingRenewalAsync(TimeSpan.FromSeconds(5));
                errors?.Dispose();
            },
            exit, AppVersion.Current, mode, diagnostics, dialogs, time);
        var shells = new ShellViewModelFactory(
            client.GetRequiredService<BelvoLorApi>(),
            new FileServices(client.GetRequiredService<FileTransferClient>(), dialogs, new DownloadStore(), urls),
            new NotificationServices(ui, time,
                new WindowNotificationManager(window) { Position = NotificationPosition.TopRight, MaxItems = 3 },
                new WindowAttention(window)),
            session, settings, urls,
            new RealtimeClientFactory(session, transports, options, time),
            new InputActivityMonitor(window, time),
            new AvaloniaClipboardService(),
            new SimulatedAudioRecorder(time),
            about, policies);
        main = new MainWindowViewModel(new LoginViewModelFactory(session, settings, urls, configuration), shells,
            about, session, ui);
        return main;
    }
}
