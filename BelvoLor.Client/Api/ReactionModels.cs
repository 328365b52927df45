namespace BelvoLor.Client.Api;

/// <param name="Action">
/// <see cref="ReactionToggle.Add"/> or <see cref="ReactionToggle.Remove"/>.
/// </param>
/// <param name="Emoji">The emoji key.</param>
public sealed record ReactionToggle(string Action, string Emoji)
{
    /// <summary>
    /// Action takes one of these two strings; the record itself never checks it.
    /// </summary>
    public const string Add = "add";
    public const string Remove = "remove";
}

internal sealed record ReactionRequest(string Emoji);

/// <summary>A translation toggle: on or off, with the detected source
/// language, or null.</summary>
internal sealed record TranslationRequest(bool Enabled, string? DetectedSource);
