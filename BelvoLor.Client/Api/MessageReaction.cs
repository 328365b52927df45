using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BelvoLor.Client.Api;

// Result models for messages.
// These only build models through JsonShapes.

/// <summary>One emoji's strip chip: the aggregate count and whether the
/// authenticated caller has reacted with it.</summary>
public sealed record MessageReaction(string Emoji, string EmojiChar, int Count, bool ReactedByMe)
{
    // Reads the per-message reaction slots from the wire.
    // Malformed entries are rejected before any model exists.
    internal static IReadOnlyDictionary<string, IReadOnlyList<MessageReaction>>
        ReadMap(JsonElement? reactions)
    {
        var map = new Dictionary<string, IReadOnlyList<MessageReaction>>(StringComparer.Ordinal);

        // A missing or non-object value yields an empty map, never null.
        if (reactions is not { ValueKind: JsonValueKind.Object })
        {
            return map;
        }

        foreach (var emojiProperty in reactions.Value.EnumerateObject())
        {
            if (emojiProperty.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var chips = emojiProperty.Value.EnumerateArray()
                .Select(item =>
                {
                    var emoji = JsonShapes.Text(item, "emoji");
                    var count = JsonShapes.Int(item, "count");

                    // Entries without an emoji or with a missing, zero or negative count become
                    // null and are filtered out below.
                    if (emoji is null || count is null or <= 0)
                    {
                        return null;
                    }

                    // Only an explicit true marks the caller's own reaction; absent or null reads
                    // as false.
                    return new MessageReaction(
                        emoji,
                        JsonShapes.Text(item, "emoji_char"),
                        count.Value,
                        JsonShapes.Bool(item, "reacted_by_me") == true);
                })
                .OfType<MessageReaction>()
                .ToList();

            // Slots left with no valid chip get no key at all.
            if (chips.Count > 0)
            {
                map[emojiProperty.Name] = chips;
            }
        }

        return map;
    }
}
