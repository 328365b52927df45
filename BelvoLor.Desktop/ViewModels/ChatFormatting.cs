using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>Formatting shared by the Client and the visitor chat, so both sides of one
/// conversation read the same way, in the UI language.</summary>
internal static class ChatFormatting
{
    public static string Initials(string name)
    {
        // Splits on space, hyphen and underscore. "Jo van Dyke" gives "JD" (first and last part),
        // "Max" gives "MA", a one-letter name stays one letter, and an empty or separator-only
        // name gives "?".
        var parts = name.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpper(L.Culture),
            _ => $"{char.ToUpper(parts[0][0], L.Culture)}{char.ToUpper(parts[^1][0], L.Culture)}",
        };
    }

    /// <summary>The compact timestamp shown on a conversation list row.</summary>
    public static string ConversationTimestamp(DateTimeOffset timestamp)
    {
        // default stands for no timestamp, which shows nothing rather than a date in year 1.
        if (timestamp == default) return string.Empty;
        var local = timestamp.ToLocalTime();
        // Counts calendar days, not 24-hour spans: 23:50 yesterday against 00:10 today is 1, so
        // Yesterday. A time later than today gives a negative count and shows as a clock time.
        var days = (DateTime.Today - local.Date).Days;
        return days switch
        {
            <= 0 => local.ToString("t", L.Culture),
            1 => L.Yesterday,
            < 7 => local.ToString("dddd", L.Culture),
            _ => local.ToString("d", L.Culture),
        };
    }

    /// <summary>The time a message arrived, in local time and in whatever order each language writes one.</summary>
    public static string MessageTime(DateTimeOffset timestamp) => timestamp.ToLocalTime().ToString("t", L.Culture);

    /// <summary>A byte count in the unit everyone recognises. The number is what carries it, so this
    /// reads the same in both languages.</summary>
    public static string FileSize(long bytes) => bytes switch
    {
        < 0 => string.Empty,
        < 1024 => string.Format(L.Culture, "{0} B", bytes),
        < 1024 * 1024 => string.Format(L.Culture, "{0:0.#} KB", bytes / 1024d),
        < 1024L * 1024 * 1024 => string.Format(L.Culture, "{0:0.#} MB", bytes / (1024d * 1024)),
        _ => string.Format(L.Culture, "{0:0.#} GB", bytes / (1024d * 1024 * 1024)),
    };

    /// <summary>The header over a run of messages, "Today" and "Yesterday" first and a
    /// plain date after that.</summary>
    public static string DayLabel(DateOnly day)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var age = today.DayNumber - day.DayNumber;
        // A day in the future has a negative age and falls to the date arm, as does anything a
        // week or more back.
        return age switch
        {
            0 => L.Today,
            1 => L.Yesterday,
            > 1 and < 7 => day.ToString("dddd", L.Culture),
            _ => day.Year == today.Year
                // "Mon, May 5", never "May Mon 5".
                ? day.ToString(L.IsGerman ? "dddd, d. MMMM" : "dddd, MMMM d", L.Culture)
                : day.ToString("D", L.Culture),
        };
    }

    /// <summary>A presence word, shared by the party bar and a visitor's title bar.</summary>
    public static string VisitorPresenceLabel(string presence) => presence switch
    {
        "online" => L.PresenceOnline,
        "idle" => L.PresenceIdle,
        _ => L.PresenceOffline,
    };
}
