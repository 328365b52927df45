/*
 * Drives NotificationSettingsViewModel against a signed-in test shell or a stubbed HTTP context,
 * then checks both the view model and what the API reports as stored for the account. The first
 * test runs on a fake clock through event toggles, muting, quiet hours and sound. The second feeds
 * quiet-hour input that is rejected and checks that nothing reaches the server. The third scripts
 * the HTTP replies to cover a failed load, a reload, a refused save and a change made while a
 * reload is held. Every test calls OnShownAsync first, since the preferences only load there.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.Views;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>The notification settings section over the demo server, with its view built.</summary>
public class NotificationSettingsTests
{
    [AvaloniaFact]
    public async Task Events_mute_quiet_hours_and_sound_are_saved_to_the_account()
    {
        // 07:30 UTC on a Monday, with the device in UTC: the morning is still today.
        var clock = new FakeTimeProvider(new DateTimeOffset(2025, 1, 6, 7, 30, 0, TimeSpan.Zero));
        // The fake clock goes into the shell, so the mute's end and its text follow clock.Advance
        // rather than wall time.
        var shell = await TestShell.AgentAsync(clock);
        var settings = new NotificationSettingsViewModel(shell.Context);
        var window = Sections.Show(new NotificationSettingsView(), settings);
        await settings.OnShownAsync();
        // One row per default event, and the built view must show the localized name of
        // team.message, which proves the view is bound to the view model.
        Assert.Equal(NotificationPreferences.Defaults.Count, settings.Events.Count);
        Assert.True(Sections.Shows(window, L.NotificationEventName("team.message")));

        settings.Events.Single(e => e.Name == "team.message").IsOn = false;
        await settings.MuteUntilMorningCommand.ExecuteAsync(null);
        // At 07:30 the mute until morning ends 30 minutes later, at 08:00. L.MutedUntil is given
        // that end and the current time.
        Assert.Equal(L.MutedUntil(clock.GetUtcNow().AddMinutes(30), clock.GetUtcNow()), settings.MuteText);
        settings.QuietEnabled = true;
        settings.QuietFrom = "21:30";
        settings.QuietDays.Single(d => d.Day == DayOfWeek.Saturday).IsChecked = true;
        await settings.ApplyQuietCommand.ExecuteAsync(null);
        settings.SoundEnabled = false;

        var stored = await shell.Context.Api.GetNotificationPreferencesAsync();
        // The toggle turned the in-app setting off. Setting SoundEnabled alone got it stored, with
        // no apply command. IsOverMidnight holds because the start 21:30 is later than the end
        // 07:00.
        Assert.Equal((false, false, true), (stored.InApp("team.message"), stored.SoundEnabled, settings.IsOverMidnight));
        var quiet = stored.QuietHours!;
        // Only the start was typed, so the end 07:00 is what the section already held. The stored
        // zone is Europe/Berlin even though the clock and device are in UTC.
        Assert.Equal((true, "Europe/Berlin", "21:30", "07:00"), (quiet.Enabled, quiet.TimeZone, quiet.Start, quiet.End));
        // Read as DayOfWeek numbers, checking Saturday added 6 to the days already set, and 5
        // stays out.
        Assert.Equal([0, 1, 2, 3, 4, 6], quiet.Days);

        // The mute wears off by itself at eight; unmuting is then not offered.
        clock.Advance(TimeSpan.FromMinutes(31));
        // 31 minutes after 07:30 is 08:01, past the mute's end. The text turns back to NotMuted
        // and Unmute is disabled without any call being made.
        Assert.Equal((L.NotMuted, false), (settings.MuteText, settings.UnmuteCommand.CanExecute(null)));
        await settings.MuteOneHourCommand.ExecuteAsync(null);
        await settings.UnmuteCommand.ExecuteAsync(null);
        // Muting for an hour and then unmuting clears MutedUntil on the server, not only in the
        // view model.
        Assert.Null((await shell.Context.Api.GetNotificationPreferencesAsync()).MutedUntil);
    }

    [AvaloniaFact]
    public async Task Quiet_hours_are_checked_before_they_are_saved()
    {
        var shell = await TestShell.AgentAsync();
        var settings = new NotificationSettingsViewModel(shell.Context);
        await settings.OnShownAsync();
        settings.QuietEnabled = true;

        // "22" has no minutes, so it is an invalid time, and a start equal to the end is refused.
        // Each pair is applied in turn, and QuietError shows the error for the latest attempt.
        foreach (var (from, to, error) in new[] { ("22", "07:00", L.QuietInvalidTime), ("22:00", "22:00", L.QuietSameTime) })
        {
            (settings.QuietFrom, settings.QuietTo) = (from, to);
            await settings.ApplyQuietCommand.ExecuteAsync(null);
            Assert.Equal(error, settings.QuietError);
        }
        settings.QuietTo = "07:00";
        foreach (var day in settings.QuietDays) day.IsChecked = false;
        await settings.ApplyQuietCommand.ExecuteAsync(null);

        // With valid times but no day checked, the third check fails.
        Assert.Equal(L.QuietNoDay, settings.QuietError);
        // Quiet hours stay disabled on the server, so none of the three refused applies was saved.
        Assert.False((await shell.Context.Api.GetNotificationPreferencesAsync()).QuietHours!.Enabled);
    }

    [AvaloniaFact]
    public async Task A_failed_load_is_shown_until_a_reload_works_and_a_rejected_save_flows_back()
    {
        // The stub lambda captures status and body, so assigning them later changes the replies to
        // later requests.
        var (status, body) = (HttpStatusCode.ServiceUnavailable, """{"error":{"code":"ERR_DOWN","message":"down"}}""");
        // The first save is refused, and the reload behind it waits for the gate; a later save is stored.
        var (refused, gate) = (false, new TaskCompletionSource());
        // Only the first PUT is refused with 422. Any later PUT stores its request body, wrapped
        // as preferences, as the body that every following reply returns. After the refusal, other
        // requests wait for the gate before they are answered.
        var context = await Sections.StubContextAsync(async request =>
        {
            if (request.Method == HttpMethod.Put && !refused)
            {
                refused = true;
                return StubHandler.Json(HttpStatusCode.UnprocessableEntity, """{"error":{"code":"ERR_VALIDATION_ERROR","message":"no"}}""");
            }
            if (request.Method == HttpMethod.Put) body = $$"""{"preferences":{{await request.Content!.ReadAsStringAsync()}}}""";
            else if (refused) await gate.Task;
            // Until the first PUT arrives, the stub returns whatever status and body the test set
            // last.
            return StubHandler.Json(status, body);
        }, TimeProvider.System);
        var settings = new NotificationSettingsViewModel(context);

        await settings.OnShownAsync();
        // A 503 on the first load shows its HTTP error and leaves the section unloaded.
        Assert.Equal((L.ErrorHttp(503), false), (settings.ErrorText, settings.IsLoaded));

        (status, body) = (HttpStatusCode.OK, """{"preferences":{"sound_enabled":true}}""");
        // The reload now gets 200 with sound_enabled true, which clears the error.
        await settings.ReloadCommand.ExecuteAsync(null);
        Assert.Equal((null, true), (settings.ErrorText, settings.IsLoaded));

        settings.SoundEnabled = false;
        // Setting SoundEnabled starts a save with no command. This waits until the 422 has set an
        // error.
        await Sections.Until(() => settings.ErrorText);
        // The refused value has already gone back to true, while the reload that follows the
        // refusal is still held at the gate.
        Assert.Equal((L.PreferencesRejected, true), (settings.ErrorText, settings.SoundEnabled));

        // A change made while that reload runs is saved after it.
        settings.SoundEnabled = false;
        // Releasing the gate lets the held reload finish. The change made in the meantime is then
        // sent as a second PUT, which the stub stores.
        gate.SetResult();
        // Waits for the error to clear and then for the stored body.
        await Sections.Until(() => settings.ErrorText is null ? body : null);
        // The stored body is exactly the PUT content, and the view keeps false instead of being
        // overwritten by the reload.
        Assert.Equal(("""{"preferences":{"sound_enabled":false}}""", false), (body, settings.SoundEnabled));
    }
}
