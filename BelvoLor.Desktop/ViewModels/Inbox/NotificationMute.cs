namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Mute-until-morning: eight o'clock in the device's zone, today while it still
/// lies ahead, tomorrow once it has passed.</summary>
internal static class NotificationMute
{
    /// <summary>The moment the desktop mutes until, as an offset-aware time.</summary>
    public static DateTimeOffset NextMorning(TimeProvider time)
    {
        var zone = time.LocalTimeZone;
        // Local wall-clock time, so eight o'clock means eight in the device's zone.
        var now = TimeZoneInfo.ConvertTime(time.GetUtcNow(), zone);
        var morning = now.Date.AddHours(8);
        // At exactly eight the mute runs to the next morning; at 07:59 it ends the same day.
        if (morning <= now.DateTime)
            morning = morning.AddDays(1);
        // The offset is taken at the morning itself, so a daylight-saving change overnight still
        // gives local eight.
        return new DateTimeOffset(morning, zone.GetUtcOffset(morning));
    }

    /// <summary>"Until HH:mm tomorrow" (omitting "tomorrow" when the morning is still today).</summary>
    public static string UntilMorningText(TimeProvider time) =>
        Localization.L.MuteUntil(Local(time, NextMorning(time)), Local(time, time.GetUtcNow()));

    /// <summary>"Muted until HH:mm (tomorrow)" for the remaining mute, or null when unmuted.</summary>
    public static string? MutedText(ShellContext context) =>
        context.NotificationPreferences.MutedUntil is { } until
            ? Localization.L.MutedUntil(Local(context.Time, until), Local(context.Time, context.Time.GetUtcNow()))
            : null;

    /// <summary>
    /// Both times are converted to the device zone so the text can compare their dates for
    /// "tomorrow".
    /// </summary>
    private static DateTimeOffset Local(TimeProvider time, DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, time.LocalTimeZone);
}
