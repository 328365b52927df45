/*
 * Turns HTML into plain text through a fixed chain of regex replacements. Hidden script, style and
 * template blocks are dropped first. Line breaks, list items and block ends then become newlines
 * or "- " bullets. Any remaining tags are removed, entities are decoded, and whitespace is tidied
 * line by line.
 */
using System.Text.RegularExpressions;

namespace BelvoLor.Client.Api;

/// <summary>
/// Converts the sanitized HTML Knowledge stores into readable text.
/// </summary>
public static partial class KnowledgeText
{
    public static string FromHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // This must run before AnyTag, which would strip only the tags and leave script or style
        // contents in the text.
        var text = Invisible().Replace(html, string.Empty);
        text = LineBreak().Replace(text, "\n");
        text = ListItem().Replace(text, "\n- ");
        text = BlockEnd().Replace(text, "\n\n");
        text = AnyTag().Replace(text, string.Empty);
        // Entities are decoded only after the tags are stripped, so an encoded "&lt;b&gt;" comes
        // out as literal text.
        text = System.Net.WebUtility.HtmlDecode(text)
            .Replace('\u00A0', ' ')
            .Replace("\r", string.Empty);

        var lines = text.Split('\n').Select(line => Spaces().Replace(line, " ").Trim());
        // Runs of spaces and tabs become one space, and each line is trimmed. Three or more
        // newlines then collapse to two, so "a\n\n\n\nb" returns "a\n\nb".
        return ManyBlankLines().Replace(string.Join('\n', lines), "\n\n").Trim();
    }

    [GeneratedRegex("<(script|style|template)\\b[^>]*>.*?</\\1\\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Invisible();

    [GeneratedRegex("<br\\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreak();

    [GeneratedRegex("<li\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItem();

    [GeneratedRegex("</(p|div|h[1-6]|blockquote|pre|tr|table|ul|ol|section|article)\\s*>|<hr\\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnd();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex AnyTag();

    [GeneratedRegex("[ \\t]+")]
    private static partial Regex Spaces();

    [GeneratedRegex("\\n{3,}")]
    private static partial Regex ManyBlankLines();
}
