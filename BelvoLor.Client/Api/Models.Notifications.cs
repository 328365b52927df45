using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Client.Api;

/// One entry of the notification list: the same fields as the live notification.new event, plus
/// whether it has been read.
public sealed record AppNotification(
    string Id, string Kind, string Title, string? Body, string? ConversationId, string? ChannelId,
    bool IsMention, DateTimeOffset? CreatedAt, bool IsRead)
{
    /// <summary>Rows without an id are skipped.</summary>
    internal static AppNotification? From(JsonElement item)
    {
        if (JsonShapes.Text(item, "id") is not { } id)
        {
            return null;
        }

        var data = JsonShapes.Object(item, "data");
        var metadata = JsonShapes.Object(item, "metadata");
        return new AppNotification(
            id,
            JsonShapes.Text(item, "event", "type") ?? string.Empty,
            JsonShapes.Text(item, "title") ?? string.Empty,
            JsonShapes.Text(item, "body"),
            JsonShapes.Text(item, "conversation_id") ?? JsonShapes.Text(data, "conversation_id")
                ?? NotificationLinks.ConversationId(JsonShapes.Text(item, "url")),
            JsonShapes.Text(metadata, "channel_id") ?? JsonShapes.Text(data, "channel_id"),
            NotificationEventExtensions.IsMention(metadata, data),
            JsonShapes.Date(item, "created_at"),
            JsonShapes.Bool(item, "is_read") ?? JsonShapes.Date(item, "read_at") is not null);
    }
}

/// The per-user quiet-hours block.
public sealed record QuietHours(
    bool Enabled,

    /// An IANA zone name.
    string TimeZone,

    /// Weekdays, 0 through 6. Sorted and distinct.
    IReadOnlyList<int> Days,

    /// An "HH:mm" time.
    string Start,

    /// An "HH:mm" time.
    string End)
{
    /// <summary>
    /// Missing or wrongly typed fields become false or null. Days that are not integers in 0 to 6
    /// are dropped, and the rest are deduplicated and sorted.
    /// </summary>
    internal static QuietHours From(JsonObject quiet) => new(
        quiet["enabled"] is JsonValue enabled && enabled.TryGetValue(out bool isEnabled) ? isEnabled : default,
        quiet["tz"] is JsonValue zone && zone.TryGetValue(out string? name) ? name : null,
        (quiet["days"] is JsonArray days ? days : [])
            .Select(node => node is JsonValue value && value.TryGetValue(out int day) ? day : -1)
            .Where(day => day is >= 0 and <= 6)
            .Distinct()
            .Order()
            .ToList(),
        quiet["start"] is JsonValue start && start.TryGetValue(out string? startTime) ? startTime : null,
        quiet["end"] is JsonValue end && end.TryGetValue(out string? endTime) ? endTime : null);

    /// <summary>Whether a value is a valid "HH:mm" time.</summary>
    public static bool IsTime(string? value) =>
        value is { Length: 5 } && value[2] == ':'
        && int.TryParse(value.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int hour) && hour < 24
        && int.TryParse(value.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int minute) && minute < 60;
}

/// One change to the notification preferences.
public abstract record NotificationPreferenceChange
{
    /// <summary>
    /// Mutates the given document in place.
    /// </summary>
    internal abstract void Apply(JsonObject raw);

    /// Whether a reference carries this change.
    public abstract bool IsIn(NotificationPreferences preferences);
}

/// Turns the in-app notification for one event on or off.
///
/// <para>Only that event's <c>in_app</c> flag changes; the rest of its settings are
/// carried over. An event with no entry yet starts from its default push setting;
/// an event without defaults is left untouched.</para>
public sealed record SetInApp(string Event, bool Enabled) : NotificationPreferenceChange
{
    internal override void Apply(JsonObject raw)
    {
        // A missing or non-object "events" value is replaced with an empty object.
        JsonObject events = raw["events"] as JsonObject ?? (JsonObject)(raw["events"] = new JsonObject());
        JsonObject? entry = events[Event] as JsonObject;
        if (entry is null)
        {
            if (!NotificationPreferences.Defaults.TryGetValue(Event, out var known))
            {
                return;
            }

            // The default push setting seeds the push flag for an event that has no entry yet.
            entry = new JsonObject
            {
                ["push"] = known.Push,
            };
            events[Event] = entry;
        }

        entry["in_app"] = Enabled;
    }

    /// Whether a reference matches this change.
    public override bool IsIn(NotificationPreferences preferences) =>
        preferences.InApp(Event) == Enabled;
}

/// Turns the notification sound on or off.
public sealed record SetSound(bool Enabled) : NotificationPreferenceChange
{
    internal override void Apply(JsonObject raw) => raw["sound_enabled"] = Enabled;

    /// Whether a reference matches this change.
    public override bool IsIn(NotificationPreferences preferences) =>
        preferences.SoundEnabled == Enabled;
}

/// Sets or clears the mute.
///
/// <para>The moment of <see cref="Until"/> is compared to within a second, not its
/// offset, so a stored value that only differs in time zone still matches it.</para>
public sealed record SetMutedUntil(DateTimeOffset? Until) : NotificationPreferenceChange
{
    internal override void Apply(JsonObject raw)
    {
        if (Until is { } moment)
        {
            raw["muted_until"] = NotificationPreferences.FormatTime(moment);
        }
        else
        {
            // A cleared mute leaves no key rather than a JSON null.
            raw.Remove("muted_until");
        }
    }

    /// Whether a reference matches this change.
    public override bool IsIn(NotificationPreferences preferences)
    {
        if (Until is not { } moment)
        {
            return preferences.MutedUntil is null;
        }

        // With a mute requested, a missing stored value never matches.
        return preferences.MutedUntil is { } stored
            && Math.Abs((stored - moment).TotalSeconds) < 1;
    }
}

/// Replaces the quiet hours.
public sealed record SetQuietHours(QuietHours Hours) : NotificationPreferenceChange
{
    internal override void Apply(JsonObject raw)
    {
        // A missing or non-object "quiet_hours" value is replaced. Each field is then overwritten,
        // and other keys in the block are kept.
        JsonObject quiet = raw["quiet_hours"] as JsonObject ?? (JsonObject)(raw["quiet_hours"] = new JsonObject());
        quiet["enabled"] = Hours.Enabled;
        quiet["tz"] = Hours.TimeZone;
        // Days are written exactly as given, without sorting or deduplication.
        quiet["days"] = new JsonArray(Hours.Days.Select(d => (JsonNode?)d).ToArray());
        quiet["start"] = Hours.Start;
        quiet["end"] = Hours.End;
    }

    /// Whether a reference matches this change.
    public override bool IsIn(NotificationPreferences preferences)
    {
        // A document with no quiet-hours block never matches, even for a change that disables
        // them.
        QuietHours? stored = preferences.QuietHours;
        // Stored days are already sorted and distinct, so only the requested days are normalised.
        // Unsorted or repeated days in the change still match their loaded form.
        return stored is not null
            && stored.Enabled == Hours.Enabled
            && stored.TimeZone == Hours.TimeZone
            && stored.Start == Hours.Start
            && stored.End == Hours.End
            && stored.Days.SequenceEqual(Hours.Days.Distinct().Order());
    }
}
