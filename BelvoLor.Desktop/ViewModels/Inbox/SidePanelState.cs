namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Whether the side panel is open and which tab it shows.</summary>
public sealed record SidePanelState(bool IsOpen, SidePanelTab Tab);
