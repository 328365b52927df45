namespace BelvoLor.Client.Demo;

/// <summary>Why a demo dictation result was not applied.</summary>
public enum DemoDictationFailure
{
    /// <summary>Transcribed and applied.</summary>
    None,
    /// <summary>Tenant plan has no voice to text.</summary>
    NotInPlan,
    /// <summary>Too long, too large, or the extraction budget is spent.</summary>
    Quota,
    /// <summary>Extractor or transcription not reachable.</summary>
    Unavailable,
    /// <summary>Anything else went wrong.</summary>
    Failed,
    /// <summary>The clip carried nothing intelligible.</summary>
    Unintelligible,
}

/// <summary>The kinds of file a visitor can try to attach from the demo menu.</summary>
public enum DemoVisitorFile
{
    /// <summary>A document.</summary>
    Document,
    /// <summary>An executable.</summary>
    Executable,
    /// <summary>A name carrying a path.</summary>
    PathInName,
    /// <summary>An image.</summary>
    Image,
}
