namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// A language the dictation can be recognized in. Two options with the same code and label are
/// equal, so an unchanged list keeps its selection.
/// </summary>
public sealed record DictationLanguageOption(string Code, string Label);
