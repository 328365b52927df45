/*
 * Checks desktop groundwork. ApiErrorText turns exceptions into localized messages and links,
 * JsonAppSettingsStore and FileTokenStore keep state across restarts, the shell context tracks
 * locks, read-only and pause state, the simulated recorder feeds dictation and PolicySettings
 * reads an administrator file. Tests that touch the disk use a new temp directory or a unique file
 * name, so runs do not share files. Time-dependent tests pass a FakeTimeProvider to
 * TestShell.AgentAsync, so the pause and the recording length follow the fake clock.
 */
using System.Net;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>The rules the desktop's services and ShellContext rest on.</summary>
public class FoundationTests
{
    [Fact]
    public void Errors_are_told_in_the_users_words_with_the_plan_link_where_the_plan_is_the_cause()
    {
        var plan = ApiErrorText.Describe(new ApiException(HttpStatusCode.Forbidden, ApiErrorCodes.FeatureNotAvailable, "no",
            new Dictionary<string, string> { ["feature"] = "tickets" }));
        var limited = ApiErrorText.Describe(new ApiException(HttpStatusCode.TooManyRequests, "ERR_RATE_LIMITED", "slow",
            retryAfter: TimeSpan.FromSeconds(29.2)));
        var denied = ApiErrorText.Describe(new ApiException(HttpStatusCode.Forbidden, ApiErrorCodes.PermissionDenied, "no"));

        // Only the plan error carries the billing link to the web app. A permission error has no
        // link.
        Assert.Equal((L.ErrorFeatureNotInPlan("tickets"), L.BillingLink, AppConfiguration.WebAppUrl), (plan.Message, plan.LinkText, plan.Link));
        Assert.Equal(L.ErrorRateLimited(30), limited.Message);
        Assert.Equal((L.ErrorPermission, null), (denied.Message, denied.Link));
        // A bare HttpRequestException, with no API error code, is described as being offline.
        Assert.Equal(L.ErrorOffline, ApiErrorText.Describe(new HttpRequestException()).Message);
    }

    [Fact]
    public void Settings_survive_a_restart_with_the_same_device_id()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("belvolor").FullName, "settings.json");
        var first = new JsonAppSettingsStore(path);
        first.Settings.LastEmail = "agent@demo.example";
        first.Settings.CheckUpdatesOnStart = false;
        first.Save();

        var again = new JsonAppSettingsStore(path).Settings;

        // The device id is created on first use and saved, so the second store reads back the same
        // value.
        Assert.NotEmpty(first.Settings.DeviceId);
        Assert.Equal((first.Settings.DeviceId, "agent@demo.example", false), (again.DeviceId, again.LastEmail, again.CheckUpdatesOnStart));
    }

    [Fact]
    public async Task The_token_file_restores_the_sign_in_and_sign_out_clears_it()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("belvolor").FullName, "session");
        var server = new DemoApiHandler(TimeProvider.System);
        // The first provider writes the refresh token to the file, and disposing it leaves the
        // file behind for the restart.
        using (var first = Demo.Over(server, new FileTokenStore(path)))
            await first.SignInAsync();

        using var restarted = Demo.Over(server, new FileTokenStore(path));
        var session = restarted.GetRequiredService<AuthSession>();
        Assert.True(await session.TryRestoreAsync());
        session.SignOut();

        // A new store on the same path loads null, so SignOut has cleared the file and not just
        // the in-memory token.
        Assert.Null(new FileTokenStore(path).LoadRefreshToken());
    }

    [Fact]
    public async Task What_the_server_refuses_is_taken_away_from_every_section_at_once()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var context = (await TestShell.AgentAsync(clock)).Context;
        int changes = 0, reported = 0;
        context.CapabilitiesChanged += (_, _) => changes++;
        context.Reported += (_, _) => reported++;

        context.Lock("tickets");
        // The same section is locked twice on purpose. The counts asserted below cover the two
        // locks, one Report and one Observe.
        context.Lock("tickets");
        context.Report(new ApiException(HttpStatusCode.Forbidden, ApiErrorCodes.TenantReadOnly, "read only"));
        context.Observe(new ApiException(HttpStatusCode.TooManyRequests, "ERR_RATE_LIMITED", "slow",
            retryAfter: TimeSpan.FromSeconds(30)));

        Assert.Equal((true, false, true, true, 2, 1),
            (context.IsLocked("tickets"), context.IsLocked("team_chat"), context.IsReadOnly, context.IsPaused, changes, reported));
        // The pause follows the context's clock. 31 seconds is past the 30-second retry-after, so
        // IsPaused turns false without real waiting.
        clock.Advance(TimeSpan.FromSeconds(31));
        Assert.False(context.IsPaused);
    }

    [Fact]
    public async Task The_simulated_microphone_records_what_dictation_accepts()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var context = (await TestShell.AgentAsync(clock)).Context;

        await context.Recorder.StartAsync();
        // The recorder reads the fake clock, so a 3-second advance gives a recording of exactly 3
        // seconds.
        clock.Advance(TimeSpan.FromSeconds(3));
        var recording = await context.Recorder.StopAsync();
        // The recorded WAV and duration go straight to DictateAsync, which must return non-empty
        // text for them.
        var dictation = await context.Api.DictateAsync(Demo.Handoff, recording.Wav, recording.Duration, "de");

        Assert.Equal(TimeSpan.FromSeconds(3), recording.Duration);
        Assert.False(context.Recorder.IsRecording);
        Assert.NotEmpty(dictation.Text);
    }

    [Fact]
    public void Policies_are_read_from_the_administrators_file_and_none_without_it()
    {
        var path = Path.Combine(Path.GetTempPath(), $"belvolor-policies-{Guid.NewGuid():N}.json");
        // The file holds just the two policies under test.
        File.WriteAllText(path, """{"ErrorLog": true, "UpdateMode": "Disabled"}""");

        var policies = PolicySettings.Load(path);

        Assert.Equal((true, UpdateMode.Disabled), (policies.ErrorLog, policies.UpdateMode));
        // ManagedNames lists UpdateMode before ErrorLog, which is not the order of the file.
        Assert.Equal(["UpdateMode", "ErrorLog"], policies.ManagedNames);
        // A missing file gives an empty set of managed policies rather than an exception.
        Assert.Empty(PolicySettings.Load(path + ".missing").ManagedNames);
    }
}
