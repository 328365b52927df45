/*
 * Builds the whole program through App.Compose onto a shown MainWindow and tests start-up and
 * sign-in. The tests cover code and password sign-in, restoring a stored sign-in, the offline
 * retry, the two-factor and deletion steps, error messages, and Escape on the about dialog.
 * StartAsync composes and starts the app, and AtCodeStepAsync enters an address and asserts that
 * the login reached the code step. ShellTests use both helpers as well. Sharing one
 * MemoryTokenStore between starts is how a test shows that a later start restores the sign-in.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Headless;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Desktop;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.Views;

namespace BelvoLor.Tests;

/// <summary>The program as App.Compose builds it over the demo server, with its window shown.</summary>
public class StartTests
{
    /// <summary>
    /// A null server together with apiUrl sends requests to that address instead of the demo
    /// handler. Every start gets a new settings file in the temp folder, named with a fresh GUID,
    /// so starts never share settings.
    /// </summary>
    internal static async Task<(MainWindowViewModel Main, MainWindow Window)> StartAsync(DemoApiHandler? server,
        ITokenStore tokens, TimeProvider? time = null, string? apiUrl = null)
    {
        var window = new MainWindow();
        var main = App.Compose(window, new AppConfiguration(apiUrl), new PolicySettings(),
            new JsonAppSettingsStore(Path.Combine(Path.GetTempPath(), $"belvolor-{Guid.NewGuid():N}.json")),
            tokens, server, time ?? TimeProvider.System, null, () => { });
        // The DataContext is set before Show so the window binds on showing. StartAsync then opens
        // either the sign-in or a restored shell.
        window.DataContext = main;
        window.Show();
        await main.StartAsync();
        return (main, window);
    }

    internal static async Task<LoginViewModel> AtCodeStepAsync(MainWindowViewModel main, string email)
    {
        var login = main.Login!;
        login.Email = email;
        await login.ContinueCommand.ExecuteAsync(null);
        // The login's error text is the assert message, so a failure says why the code step was
        // not reached.
        Assert.True(login.IsCodeStep, login.ErrorMessage);
        return login;
    }

    [AvaloniaFact]
    public async Task Signing_in_with_the_code_opens_the_shell_and_the_next_start_restores_it()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var tokens = new MemoryTokenStore();
        var (main, _) = await StartAsync(server, tokens);
        var login = await AtCodeStepAsync(main, "agent@demo.example");

        login.Code = "123456";
        await login.SubmitCodeCommand.ExecuteAsync(null);

        Assert.Null(main.Login);
        Assert.NotNull(main.Shell);
        // A second start on the same server and token store opens the shell directly, without a
        // login.
        var (restored, _) = await StartAsync(server, tokens);
        Assert.NotNull(restored.Shell);

        // Offline at the next start (nothing listens there): the sign-in shows the error with
        // Retry, and Retry tries again.
        var (offline, window) = await StartAsync(null, tokens, apiUrl: "http://127.0.0.1:9/api/v1/");
        // The button is found by its bound command, so the visibility checks test the real
        // control.
        var retry = window.GetLogicalDescendants().OfType<Button>().Single(b => b.Command == offline.Login!.RetryRestoreCommand);
        Assert.Equal((L.ErrorOffline, true), (offline.Login!.ErrorMessage, retry.IsEffectivelyVisible));
        retry.Command!.Execute(null);
        // Retry goes straight back to the restoring step. After it fails again, retry is offered
        // once more and its button shows again.
        Assert.True(offline.Login.IsRestoringStep);
        await Ui.Until(() => offline.Login.CanRetryRestore);
        Assert.True(retry.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Signing_in_with_the_password_opens_the_shell()
    {
        var (main, _) = await StartAsync(new DemoApiHandler(TimeProvider.System), new MemoryTokenStore());
        var login = await AtCodeStepAsync(main, "agent@demo.example");

        // From the code step, the login switches to entering a password.
        login.UsePasswordCommand.Execute(null);
        login.Password = "demo1234";
        await login.SubmitPasswordCommand.ExecuteAsync(null);

        Assert.NotNull(main.Shell);
    }

    [AvaloniaFact]
    public async Task Two_factor_and_deletion_accounts_reach_their_steps()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var (main, _) = await StartAsync(server, new MemoryTokenStore());
        // After the code, this address needs a second code before a shell opens.
        var login = await AtCodeStepAsync(main, "2fa@demo.example");
        login.Code = "123456";
        await login.SubmitCodeCommand.ExecuteAsync(null);
        Assert.True(login.IsTwoFactorStep, login.ErrorMessage);
        login.TwoFactorCode = "123456";
        await login.SubmitTwoFactorCommand.ExecuteAsync(null);
        Assert.NotNull(main.Shell);

        // A fresh token store keeps this start from restoring the two-factor sign-in above.
        var (other, _) = await StartAsync(server, new MemoryTokenStore());
        login = await AtCodeStepAsync(other, "loeschung@demo.example");
        login.Code = "123456";
        await login.SubmitCodeCommand.ExecuteAsync(null);
        // This account stops at the deletion step and never gets a shell.
        Assert.True(login.IsDeletionStep, login.ErrorMessage);
        Assert.Null(other.Shell);
    }

    [AvaloniaFact]
    public async Task A_wrong_code_or_an_unknown_address_shows_its_error()
    {
        var (main, _) = await StartAsync(new DemoApiHandler(TimeProvider.System), new MemoryTokenStore());
        var login = await AtCodeStepAsync(main, "agent@demo.example");

        login.Code = "000000";
        await login.SubmitCodeCommand.ExecuteAsync(null);
        Assert.Equal(L.CodeWrong, login.ErrorMessage);

        // Back returns to address entry, so Continue checks the new address.
        login.BackCommand.Execute(null);
        login.Email = "nobody@demo.example";
        await login.ContinueCommand.ExecuteAsync(null);
        Assert.Equal(L.AccountNotFound, login.ErrorMessage);
        Assert.Null(main.Shell);
    }

    [AvaloniaFact]
    public async Task Escape_closes_the_about_dialog()
    {
        var (main, window) = await StartAsync(new DemoApiHandler(TimeProvider.System), new MemoryTokenStore());

        main.About.OpenCommand.Execute(null);
        Assert.True(main.About.IsOpen);
        // The window handles Escape itself, with no focused control needed.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);

        Assert.False(main.About.IsOpen);
    }
}
