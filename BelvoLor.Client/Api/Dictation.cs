using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>A transcription result: the recognised text plus its length in
/// seconds, when known.</summary>
public sealed record Dictation(string Text, double? DurationSeconds);
