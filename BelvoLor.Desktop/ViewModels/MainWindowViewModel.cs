using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// What the main window shows: the sign-in while signed out, the shell once signed in, and the one
/// About dialog over both. A sign-out, or a session the server ended, leads back to a new sign-in
/// that says why.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly LoginViewModelFactory _loginFactory;
    private readonly ShellViewModelFactory _shellFactory;
    private readonly IUiDispatcher _ui;

    public MainWindowViewModel(LoginViewModelFactory loginFactory, ShellViewModelFactory shellFactory,
        AboutViewModel about, AuthSession session, IUiDispatcher ui)
    {
        _loginFactory = loginFactory;
        _shellFactory = shellFactory;
        _ui = ui;
        About = about;
        // The session raises these on whatever thread noticed the change; the window's state
        // changes on the UI thread.
        session.SignedOut += (_, e) => _ui.Post(() => OnSignedOut(e.Reason));
        session.Warning += (_, warning) => _ui.Post(() => OnWarning(warning));
    }

    public AboutViewModel About { get; }

    [ObservableProperty]
    public partial LoginViewModel? Login { get; private set; }

    [ObservableProperty]
    public partial ShellViewModel? Shell { get; private set; }

    /// <summary>Shows the sign-in and tries to restore the stored session first.</summary>
    public Task StartAsync()
    {
        ShowLogin(null);
        return Login!.InitializeAsync();
    }

    private void ShowLogin(string? notice)
    {
        var login = _loginFactory.Create(notice);
        login.SignedIn += OnSignedIn;
        Login = login;
    }

    private void OnSignedIn(object? sender, UserInfo? user)
    {
        if (sender is LoginViewModel login)
        {
            login.SignedIn -= OnSignedIn;
            login.Dispose();
        }

        Login = null;
        var shell = _shellFactory.Create();
        Shell = shell;
        _ = shell.StartAsync(user);
    }

    private void OnSignedOut(SignOutReason reason)
    {
        Shell?.Dispose();
        Shell = null;
        var notice = reason switch
        {
            SignOutReason.SessionExpired => L.SessionExpired,
            SignOutReason.SessionRevoked => L.SessionRevoked,
            _ => null,
        };
        if (Login is null)
        {
            ShowLogin(notice);
        }
        else if (notice is not null)
        {
            Login.ShowNotice(notice);
        }
    }

    private void OnWarning(SessionWarning warning)
    {
        var text = warning == SessionWarning.TokenNotPersisted ? L.TokenNotPersisted : L.TenantUnavailable;
        if (Shell is not null)
        {
            Shell.ShowWarning(text);
        }
        else
        {
            Login?.ShowNotice(text);
        }
    }
}
