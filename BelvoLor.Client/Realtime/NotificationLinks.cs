namespace BelvoLor.Client.Realtime;

public static class NotificationLinks
{
    private const string ConversationsPath = "/app/conversations";

    public static string? ConversationId(string? url)
    {
        // The placeholder base lets relative links such as "/app/conversations?id=x" resolve; an
        // absolute URL keeps its own host, which is not checked.
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(new Uri("https://app.invalid"), url, out var uri))
        {
            return null;
        }

        // Only the conversations path qualifies, with a trailing slash and letter case ignored.
        if (!string.Equals(uri.AbsolutePath.TrimEnd('/'), ConversationsPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? result = null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces = pair.Split('=', 2);
            if (pieces[0] != "id") continue;
            // A repeated "id", an "id" with no "=" or a malformed value rejects the whole link
            // rather than picking one, so "id=a&id=b" yields null.
            if (result is not null || pieces.Length != 2 || !IsIdLike(pieces[1])) return null;
            result = pieces[1];
        }
        return result;
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or hyphens; the value is taken as it appears in the
    /// raw query.
    /// </summary>
    private static bool IsIdLike(string value) =>
        value.Length is > 0 and <= 64 && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}
