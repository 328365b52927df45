/*
 * Signs an agent in through the fully composed program over the demo server, then tests the shell.
 * The tests cover switching sections, availability, sign-out and revoked sessions, shortcuts,
 * unread counts across conversations, side panel state, live toasts and the update check.
 * SignedInAsync reuses StartTests' start and code step, then waits until the inbox has items and
 * loading has ended. Until runs the UI dispatcher's queue between checks, because work posted to
 * the UI thread runs only when those jobs are run. Tests that need a second client on the same
 * server, token store or clock pass them into SignedInAsync.
 */
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Client.Demo;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.Views;
using Avalonia.Controls;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>The signed-in program, as App.Compose builds it over the demo server.</summary>
public class ShellTests
{
    /// <summary>
    /// Leaving an argument out gives a fresh demo server on system time and an empty token store.
    /// Passing them in lets a test share them with another start or client.
    /// </summary>
    private static async Task<(ShellViewModel Shell, MainWindowViewModel Main, MainWindow Window)> SignedInAsync(
        DemoApiHandler? server = null, MemoryTokenStore? tokens = null, TimeProvider? time = null)
    {
        var (main, window) = await StartTests.StartAsync(server ?? new DemoApiHandler(TimeProvider.System),
            tokens ?? new MemoryTokenStore(), time);
        // The demo server accepts 123456 as this account's code.
        var login = await StartTests.AtCodeStepAsync(main, "agent@demo.example");
        login.Code = "123456";
        await login.SubmitCodeCommand.ExecuteAsync(null);
        var shell = main.Shell!;
        // Later steps can count on a loaded inbox and a shell that is no longer loading.
        await Until(() => shell.Inbox is { Items.Count: > 0 } && !shell.IsLoading);
        return (shell, main, window);
    }

    /// <summary>Runs the UI thread's queue until the condition holds (at most ten seconds).</summary>
    private static async Task Until(Func<bool> condition)
    {
        // At most 200 rounds of 50 ms, about ten seconds. Each round first runs the pending UI
        // jobs so that posted updates land.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        // A last run of the queue counts work posted during the final delay. If the condition
        // still fails, the test fails.
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task Signing_in_shows_the_inbox_and_the_rail_switches_sections()
    {
        var (shell, _, _) = await SignedInAsync();
        Assert.True(shell.IsConversationsSection);

        // Index 1 is the tickets section. The wait covers its list loading after the switch.
        shell.SelectedSectionIndex = 1;
        await Until(() => shell.Tickets!.Items.Count > 0);
        Assert.True(shell.IsTicketsSection);
        Assert.False(shell.IsConversationsSection);

        shell.OpenNotificationSettingsCommand.Execute(null);
        Assert.True(shell.IsNotificationSettingsSection);
        Assert.False(shell.IsTicketsSection);
        // Closing the settings returns to the section that was open before them, here tickets
        // rather than conversations.
        shell.CloseNotificationSettings();
        Assert.True(shell.IsTicketsSection);
    }

    [AvaloniaFact]
    public async Task Availability_is_set_on_the_server()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var (shell, _, _) = await SignedInAsync(server);

        await shell.Availability!.SetAvailabilityCommand.ExecuteAsync("busy");

        Assert.True(shell.Availability.IsNotOnline);
        // A separate demo client reads the availability back, which shows it was stored on the
        // server.
        Assert.Equal("busy", await (await Demo.Over(server).SignInAsync()).GetAvailabilityAsync());
    }

    [AvaloniaFact]
    public async Task Signing_out_returns_to_a_sign_in_without_a_notice()
    {
        var (shell, main, _) = await SignedInAsync();

        shell.SignOutCommand.Execute(null);
        await Until(() => main.Login is not null);

        Assert.Null(main.Shell);
        // A sign-out the user asked for leaves InfoMessage empty, unlike the revoked case below.
        Assert.Null(main.Login!.InfoMessage);
    }

    [AvaloniaFact]
    public async Task A_session_ended_elsewhere_returns_to_the_sign_in_with_its_notice()
    {
        // The server and the program share one fake clock, so advancing it expires tokens on both
        // sides at once.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var server = new DemoApiHandler(time);
        var tokens = new MemoryTokenStore();
        var (shell, main, _) = await SignedInAsync(server, tokens, time);
        // A second start on the same stored sign-in rotates its refresh token; the first one is
        // then refused as revoked when its access token has expired.
        await StartTests.StartAsync(server, tokens, time);
        // After 20 minutes the first start's access token has expired, so its next request has to
        // use its rotated-away refresh token.
        time.Advance(TimeSpan.FromMinutes(20));

        // This refresh is refused as revoked, and the program falls back to the sign-in by itself.
        await shell.Inbox!.RefreshAsync();
        await Until(() => main.Login is not null);

        Assert.Equal(L.SessionRevoked, main.Login!.InfoMessage);
    }

    [AvaloniaFact]
    public async Task Shortcuts_act_on_the_open_conversation_and_ctrl_k_reaches_the_search()
    {
        var (shell, _, window) = await SignedInAsync();
        shell.OpenConversation(Demo.Handoff);
        await Until(() => shell.ActiveConversation is { IsLoading: false });
        // Focusing the window lets the key presses reach its shortcut handlers.
        window.Focus();

        // N switches the open conversation's composer to note mode.
        window.KeyPressQwerty(PhysicalKey.N, RawInputModifiers.None);
        Assert.Equal(ComposerMode.Note, shell.ActiveConversation!.Mode);
        // N put the focus into the composer, where R is a letter; outside it, R is the shortcut.
        window.FocusManager!.ClearFocus();
        window.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.None);
        Assert.Equal(ComposerMode.Reply, shell.ActiveConversation.Mode);

        // Ctrl+K must focus a TextBox that carries the areaSearch class. The cast yields null for
        // any other control, which fails the test.
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        Assert.Contains("areaSearch", (window.FocusManager!.GetFocusedElement() as TextBox)!.Classes);
    }

    [AvaloniaFact]
    public async Task A_conversation_opened_again_shows_what_came_while_another_was_open()
    {
        // Visitor activity on the demo server follows this clock, so new messages come only as the
        // test advances it.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var server = new DemoApiHandler(clock);
        var (shell, _, _) = await SignedInAsync(server);
        // The realtime connection has to have joined before messages can reach the inbox live.
        await Until(() => server.ClientEventCount("join") > 0);
        shell.OpenConversation(Demo.Handoff);
        await Until(() => shell.ActiveConversation is { IsLoading: false, Messages.Count: > 0 });
        // The count of messages shown before leaving, to compare with after reopening.
        var shown = shell.ActiveConversation!.Messages.Count;
        shell.OpenConversation(ConversationViewTests.Mine);
        // The handoff's row in the inbox, read again on each call.
        int Unread() => shell.Inbox!.Items.Single(i => i.Id == Demo.Handoff).UnreadCount;

        // The visitors write in turn, the one who waited longest first, until Martina does.
        await Until(() =>
        {
            // Each poll moves server time on five seconds, until the handoff's row has an unread
            // message.
            clock.Advance(TimeSpan.FromSeconds(5));
            return Unread() > 0;
        });
        shell.OpenConversation(Demo.Handoff);

        // Reopening must show more messages than before and clear the row's unread count.
        await Until(() => shell.ActiveConversation is { IsLoading: false } c && c.Messages.Count > shown && Unread() == 0);
    }

    [AvaloniaFact]
    public async Task The_next_conversation_opens_with_the_side_panel_as_it_was_left()
    {
        var (shell, _, _) = await SignedInAsync();
        shell.OpenConversation(Demo.Handoff);
        // Opening the Copilot tab also opens the side panel.
        shell.ActiveConversation!.ShowCopilotTabCommand.Execute(null);

        shell.OpenConversation(ConversationViewTests.Mine);

        // The next conversation opens with the panel open on the same tab.
        Assert.True(shell.ActiveConversation is { IsSidePanelOpen: true, SidePanelTab: SidePanelTab.Copilot });
    }

    [AvaloniaFact]
    public async Task A_live_notification_shows_as_a_toast()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        var (_, _, window) = await SignedInAsync(server);
        // The shell's realtime connection has joined its rooms, the user room first.
        await Until(() => server.ClientEventCount("join") > 0);

        // Tom assigns a handoff to me, and the server notifies me (conversation.assigned_to_me).
        var tom = await Demo.Over(server).SignInAsync("tom@demo.example");
        // Tom's team list gives this agent's user id by email.
        var me = (await tom.GetTeamMembersAsync()).Single(m => m.Email == "agent@demo.example");
        await tom.AssignConversationAsync(Demo.Handoff, me.UserId);

        // The toast is a NotificationCard in the visual tree whose content is a Notification
        // titled as an assignment.
        await Until(() => window.GetVisualDescendants().OfType<NotificationCard>()
            .Any(card => card.Content is Notification { Title: var title } && title == L.ToastAssignedTitle));
    }

    [AvaloniaFact]
    public async Task The_about_dialog_checks_and_installs_the_demo_update()
    {
        var (shell, main, _) = await SignedInAsync();
        var about = main.About;

        // The check finds the demo update. It marks the shell and changes the account tooltip to
        // name the update.
        await about.CheckCommand.ExecuteAsync(null);
        Assert.True(shell.Updates.HasUpdateHint);
        Assert.Equal(L.AboutAvatarUpdate(shell.DisplayName), shell.AccountTooltip);
        await about.InstallCommand.ExecuteAsync(null);

        // Installing the demo update ends in its own state.
        Assert.Equal(UpdateState.DemoInstalled, about.State);
    }
}
