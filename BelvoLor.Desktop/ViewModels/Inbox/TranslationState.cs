namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// What the live events said about one message's translation, and whether the agent asked to see
/// its original.
/// </summary>
public sealed class TranslationState
{
    /// <summary>The translation into the agent's language; null until one arrives.</summary>
    public string? Text { get; set; }

    public bool FailedForMe { get; set; }

    public bool FailedForVisitor { get; set; }

    public bool ShowOriginal { get; set; }
}
