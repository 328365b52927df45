namespace BelvoLor.Desktop.ViewModels.Visitors;

/// <summary>One page of a visit: its title (or address), the address, and how long it was open.</summary>
public sealed record VisitorPageItem(string Label, string Address, string Duration);
