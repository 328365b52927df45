namespace BelvoLor.Client.Api;

/// <summary>
/// Tone ids offered by the composer.
/// </summary>
public static class CopilotTones
{
    /// <summary>
    /// Tone ids are compared by exact, case-sensitive string equality in IsKnown, so a differently
    /// cased id is not recognised.
    /// </summary>
    public const string Formal = "formal";
    public const string Friendly = "friendly";
    public const string Concise = "concise";

    /// <summary>Whether the id is one of the tones listed above.</summary>
    public static bool IsKnown(string tone) =>
        tone == Formal || tone == Friendly || tone == Concise;
}
