/*
 * Wraps a JSON preference document and answers per-event questions from it. For events the
 * document lacks, it falls back to a built-in default table. The wrapped object is never modified
 * here. With deep-clones it, applies the change to the copy and returns a new wrapper. ToPutBody
 * returns a clone without the known_events list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelvoLor.Client.Api;

/// <summary>
/// A typed view over the current user's notification preference document.
/// </summary>
public sealed partial class NotificationPreferences
{
    /// <summary>
    /// Used when the document holds no boolean for an event and channel. Its keys also serve as the
    /// event list when known_events is missing or empty.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (bool InApp, bool Push)> Defaults =
        new Dictionary<string, (bool, bool)>
        {
            ["conversation.assigned_to_me"] = (true, true),
            ["conversation.handoff_received"] = (true, true),
            ["conversation.unassigned_in_team_inbox"] = (true, false),
            ["message.new_in_my_conversation"] = (true, false),
            ["mention.in_note"] = (true, true),
            ["ticket.sla_breach_warning"] = (true, true),
            ["csat.received"] = (true, false),
            ["team.message"] = (true, true),
        };

    private readonly JsonObject _raw;

    private NotificationPreferences(JsonObject raw) => _raw = raw;

    /// <summary>
    /// Reads both <c>{"preferences": {...}}</c> and an unwrapped object, so
    /// the client survives either response shape.
    /// </summary>
    public static NotificationPreferences? From(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return null;
        var source = body.TryGetProperty("preferences", out var preferences)
            && preferences.ValueKind == JsonValueKind.Object
            ? preferences
            : body;
        // Re-parsing the raw text yields a mutable JsonObject detached from the read-only
        // JsonElement.
        return JsonNode.Parse(source.GetRawText()) is JsonObject raw ? new NotificationPreferences(raw) : null;
    }

    /// <summary>
    /// Non-string entries are dropped and duplicates removed, so a non-empty array holding only
    /// non-strings gives an empty list, not the defaults.
    /// </summary>
    public IReadOnlyList<string> KnownEvents =>
        _raw["known_events"] is JsonArray array && array.Count > 0
            ? [.. array.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().Distinct()]
            : [.. Defaults.Keys];

    /// <summary>
    /// A stored boolean wins over the default. The result is null only for an event with neither a
    /// stored value nor a default.
    /// </summary>
    public bool? InApp(string eventName) => Channel(eventName, "in_app") ?? (Defaults.TryGetValue(eventName, out var d) ? d.InApp : null);

    public bool? Push(string eventName) => Channel(eventName, "push") ?? (Defaults.TryGetValue(eventName, out var d) ? d.Push : null);

    /// <summary>
    /// True for an event with a settings object even when that object has no channel flags.
    /// </summary>
    public bool CanSwitch(string eventName) => Events?[eventName] is JsonObject || Defaults.ContainsKey(eventName);

    public DateTimeOffset? MutedUntil => ParseTime(_raw["muted_until"]);

    /// <summary>
    /// A muted_until equal to now counts as not muted. A missing or unparseable value never mutes.
    /// </summary>
    public bool IsMuted(DateTimeOffset now) => MutedUntil is { } until && until > now;

    public QuietHours? QuietHours => _raw["quiet_hours"] is JsonObject value ? QuietHours.From(value) : null;

    /// <summary>On unless the server sends a boolean saying otherwise.</summary>
    public bool SoundEnabled => _raw["sound_enabled"] is JsonValue value && value.TryGetValue<bool>(out var enabled) ? enabled : true;

    private JsonObject? Events => _raw["events"] as JsonObject;

    public NotificationPreferences With(NotificationPreferenceChange change)
    {
        var updated = (JsonObject)_raw.DeepClone();
        change.Apply(updated);
        return new NotificationPreferences(updated);
    }

    public JsonObject ToPutBody()
    {
        var body = (JsonObject)_raw.DeepClone();
        body.Remove("known_events");
        return body;
    }

    /// <summary>
    /// Converts to UTC and writes whole seconds with a Z suffix, so any fraction is dropped.
    /// </summary>
    internal static string FormatTime(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private bool? Channel(string eventName, string channel) =>
        Events?[eventName] is JsonObject settings &&
        settings[channel] is JsonValue value &&
        value.TryGetValue<bool>(out var enabled)
            ? enabled
            : null;

    private static DateTimeOffset? ParseTime(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text)) return null;
        // Fraction digits past seven are cut, e.g. ".123456789" becomes ".1234567". Text without
        // an offset is then read as UTC.
        text = LongFraction().Replace(text, "$1");
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result)
            ? result
            : null;
    }

    [GeneratedRegex("(\\.\\d{7})\\d+")]
    private static partial Regex LongFraction();
}
