namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>One contact type in the editor's picker: the raw value that is saved, and its label.</summary>
public sealed record ContactTypeOption(string Value, string Label);
