using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.Visitors;
using BelvoLor.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>The Visitors section over the demo server, with its view built.</summary>
public class VisitorsTests
{
    [AvaloniaFact]
    public async Task The_live_list_refreshes_while_shown_and_a_visitor_is_written_to_and_opened()
    {
        // The list's timers move only when `Advance` is called, which keeps the traffic steps
        // deterministic.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var shell = await TestShell.AgentAsync(clock);
        string? opened = null;
        var visitors = new VisitorsViewModel(shell.Context, id => opened = id, () => true);
        var window = Sections.Show(new VisitorsView(), visitors);

        await visitors.OnShownAsync();
        Assert.Equal(5, visitors.Items.Count);
        Assert.Equal(("5", L.VisitorsRailToolTip(5)), (visitors.UnreadBadgeText, visitors.RailTooltip));
        Assert.True(Sections.Shows(window, visitors.Items[0].DisplayName));

        // Jonas arrives with the third traffic step (75 s); the list's own timer picks him up at 90 s.
        shell.Server.EnsureTrafficSimulation();
        clock.Advance(TimeSpan.FromSeconds(90));
        var jonas = await Sections.Until(() => visitors.Items.FirstOrDefault(i => i.DisplayName == "Jonas Weber"));
        visitors.OpenCommand.Execute(jonas);
        var detail = visitors.Selected!;
        await Sections.Until(() => detail.Details);
        Assert.Equal(("DE", "Firefox / Windows", true), (detail.Details!.Country, detail.Details.Browser, detail.Details.HasPages));
        Assert.True(Sections.Shows(window, L.VisitorStartSend));

        // With no message yet, the start fails locally with a required error before a send is
        // shown.
        await detail.StartCommand.ExecuteAsync(null);
        Assert.Equal(L.VisitorMessageRequired, detail.StartError);
        detail.StartMessage = "Hallo, kann ich helfen?";
        await detail.StartCommand.ExecuteAsync(null);
        Assert.True(detail.IsStartSent);
        // The row changes asynchronously after the send, so it is polled.
        await Sections.Until(() => jonas.InConversation ? jonas : null);
        detail.OpenConversationCommand.Execute(null);
        Assert.Equal(jonas.Entry.ActiveConversationId, opened);

        // Live presence reaches the row at once; Jonas leaves at 200 s and the open card says so.
        visitors.OnPresence(new VisitorPresenceEvent(visitors.Items[1].VisitorId!, "background", null));
        Assert.Equal(L.VisitorInBackground, visitors.Items[1].PresenceText);
        // This is 210 s in all (90 + 120), which passes the 200 s leave step.
        clock.Advance(TimeSpan.FromSeconds(120));
        await Sections.Until(() => detail.HasLeft ? detail : null);
        Assert.Equal((false, L.VisitorLeft), (detail.CanStart, detail.StartUnavailableText));
    }

    [AvaloniaFact]
    public async Task The_first_load_shows_placeholders_after_a_moment_and_a_failed_reload_keeps_the_list_as_of_its_time()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var pending = new TaskCompletionSource<HttpResponseMessage>();
        var context = await Sections.StubContextAsync(_ => pending.Task, clock);
        var visitors = new VisitorsViewModel(context, _ => { }, () => true);

        var first = visitors.LoadAsync();
        // The request is still pending here, so placeholders appear only because the delay has
        // passed, not because loading ended.
        clock.Advance(PlaceholderGate.Delay);
        // Queued UI work must run before the flag is read.
        Dispatcher.UIThread.RunJobs();
        Assert.True(visitors.ShowPlaceholders);
        pending.SetResult(StubHandler.Json(HttpStatusCode.OK,
            """{"mode":"mixed","entries":[{"session_id":"s-1","visitor":{"id":"v-1","name":"Ida"}}]}"""));
        await first;
        Assert.Equal((false, 1, null), (visitors.ShowPlaceholders, visitors.Items.Count, visitors.AsOfText));

        // The stub lambda captures the variable `pending`, not its task, so the reload gets this
        // new, already completed 500 answer.
        pending = new TaskCompletionSource<HttpResponseMessage>();
        pending.SetResult(StubHandler.Json(HttpStatusCode.InternalServerError, """{"error":{"code":"ERR_INTERNAL","message":"down"}}"""));
        await visitors.LoadAsync();
        Assert.Equal((L.ErrorHttp(500), 1), (visitors.ErrorText, visitors.Items.Count));
        // The time part varies, so only the text before it is compared. This holds only if the
        // time comes last in that text.
        Assert.StartsWith(L.VisitorsAsOf(string.Empty), visitors.AsOfText);
    }

    [AvaloniaFact]
    public async Task Starting_tells_the_widget_and_message_errors_and_a_refusal_closes_the_form_for_every_visitor()
    {
        var answer = StubHandler.Json(HttpStatusCode.BadRequest, """{"error":{"code":"ERR_NO_WIDGET","message":"no"}}""");
        var context = await Sections.StubContextAsync(_ => Task.FromResult(answer), TimeProvider.System);
        var permissions = new VisitorPermissions();
        VisitorViewModel Visitor(string id)
        {
            var visitor = new VisitorViewModel(new VisitorItemViewModel(new LiveVisitorEntry(id, true, "w-1", null, "online",
                new Visitor(id, null, null, [], null, null), 1, 1, false, null)), context, _ => { });
            visitor.UsePermissions(permissions);
            visitor.StartMessage = "Hallo";
            return visitor;
        }

        var first = Visitor("v-1");
        await first.StartCommand.ExecuteAsync(null);
        Assert.Equal(L.VisitorNoWidget, first.StartError);
        // One character over the limit is enough to get the invalid-message error.
        first.StartMessage = new string('x', BelvoLorApi.MaxMessageLength + 1);
        await first.StartCommand.ExecuteAsync(null);
        Assert.Equal(L.VisitorMessageInvalid, first.StartError);

        // Reassigning `answer` changes what every later call gets, because the stub lambda
        // captures the variable.
        answer = StubHandler.Json(HttpStatusCode.Forbidden, """{"error":{"code":"ERR_FORBIDDEN","message":"no"}}""");
        first.StartMessage = "Hallo";
        await first.StartCommand.ExecuteAsync(null);
        Assert.Equal((false, L.ErrorPermission), (first.CanStart, first.StartUnavailableText));
        // `permissions` is shared, so one 403 for v-1 also closes the form for a visitor created
        // after it.
        Assert.False(Visitor("v-2").CanStart);
    }
}

/// <summary>Helpers of the section tests: a shown window, waiting for the UI, and a
/// <see cref="ShellContext"/> over a stub server whose answers the test decides.</summary>
internal static class Sections
{
    /// <summary>
    /// With `$$$`, single and double braces stay literal JSON, and only `{{{ }}}` is interpolated.
    /// </summary>
    private static readonly string SignedIn =
        $$$"""{"tokens":{"access_token":"{{{StubHandler.Jwt("t-1", "u-1")}}}","refresh_token":"r-1","expires_in":900},"user":{"id":"u-1"},"tenant":{"id":"t-1","role":"agent"}}""";

    public static Window Show(Control view, object viewModel)
    {
        var window = new Window { Width = 1200, Height = 900, Content = view, DataContext = viewModel };
        window.Show();
        return window;
    }

    /// <summary>Whether a visible text in the window reads the given text.</summary>
    public static bool Shows(Window window, string text)
    {
        // Bindings and layout have to settle first, or new text is not yet in the visual tree.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // `IsEffectivelyVisible` also leaves out controls that sit under a hidden ancestor.
        return window.GetVisualDescendants().OfType<Control>().Any(c => c.IsEffectivelyVisible
            && (c is TextBlock t && t.Text == text || c is ContentControl { Content: string s } && s == text));
    }

    /// <summary>Runs the UI's queued work until the value is there (five seconds at most).</summary>
    public static async Task<T> Until<T>(Func<T?> value) where T : class
    {
        // 500 tries at 10 ms each gives about five seconds, plus the time spent running jobs.
        for (var i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (value() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException();
    }

    /// <summary>Signed in over a stub that answers every call after the sign-in with
    /// <paramref name="answer"/>.</summary>
    public static async Task<ShellContext> StubContextAsync(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer, TimeProvider time)
    {
        // Only the email-verify call gets the sign-in answer. Every other path goes to `answer`.
        var services = Client.Over(new AsyncStub(request => request.RequestUri!.AbsolutePath.EndsWith("email-verify")
            ? Task.FromResult(StubHandler.Json(HttpStatusCode.OK, SignedIn))
            : answer(request)), time: time);
        await services.GetRequiredService<AuthSession>().SignInWithEmailCodeAsync("a@b.example", "123456");
        var files = new FileServices(services.GetRequiredService<FileTransferClient>(), new TestDialogs(), new DownloadStore(), new UrlLauncher());
        return new ShellContext(services.GetRequiredService<BelvoLorApi>(), files, new NotificationServices(new ImmediateUi(), time),
            null, new TestClipboard(), new SimulatedAudioRecorder(time), new PolicySettings(),
            new OwnIdentity(new UserInfo("u-1", null, "a@b.example", "Ann", null, "de", false, true)), null);
    }

    private sealed class AsyncStub(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }
}
