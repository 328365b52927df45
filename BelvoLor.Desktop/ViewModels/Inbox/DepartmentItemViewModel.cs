/*
 * Copies a department's id and name once at construction and turns its optional member count into
 * localized text.
 */
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Presentation wrapper for a tenant department.
public sealed class DepartmentItemViewModel
{
    public DepartmentItemViewModel(Department department)
    {
        Id = department.Id;
        Name = department.Name;
        // A missing count leaves MembersText empty, so HasMembersText is false and AutomationName
        // falls back to the bare name.
        MembersText = department.MemberCount is { } count
            ? L.DepartmentMembers(count)
            : string.Empty;
    }

    public string Id { get; }

    public string Name { get; }

    public string Initials => ChatFormatting.Initials(Name);

    public string MembersText { get; }

    public bool HasMembersText => MembersText.Length > 0;

    public string AutomationName =>
        MembersText.Length > 0 ? $"{Name}, {MembersText}" : Name;
}
