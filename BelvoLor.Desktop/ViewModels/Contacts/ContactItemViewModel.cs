using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>One contact row.</summary>
public sealed partial class ContactItemViewModel : ViewModelBase
{
    public ContactItemViewModel(Contact contact)
    {
        Contact = contact;
    }

    public Contact Contact { get; private set; }
    public string Id => Contact.Id;

    /// <summary>How to render this contact - see <see cref="ContactDetails"/>.</summary>
    public ContactDetails Details => new(Contact);
    public string DisplayName => Details.DisplayName;
    public string Initials => ChatFormatting.Initials(DisplayName);
    /// <summary>
    /// Empty when the contact has no name.
    /// </summary>
    public string Subtitle => Contact.Name is { Length: > 0 } ? Details.Email : string.Empty;
    public string TypeText => Details.TypeText;
    public bool HasType => TypeText.Length > 0;
    public string Company => Details.Company;
    public bool HasCompany => Details.HasCompany;
    [ObservableProperty] public partial bool IsOpen { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPresence), nameof(IsOnline), nameof(IsAway), nameof(PresenceText), nameof(PresenceToolTip), nameof(AutomationName))]
    public partial string? Presence { get; private set; }

    public bool HasPresence => Presence is not null;
    public bool IsOnline => Presence == "online";
    /// <summary>
    /// Any presence other than "online" counts as away.
    /// </summary>
    public bool IsAway => HasPresence && !IsOnline;
    public string PresenceText => L.VisitorPresence(Presence);
    public string? PresenceToolTip => HasPresence ? PresenceText : null;

    /// <summary>"Name, Online" - the row announces the dot rather than treating it
    /// as interactive.</summary>
    public string AutomationName => HasPresence ? DisplayName + ", " + PresenceText : DisplayName;

    public void ApplyPresence(string? status)
    {
        // A dot shows only for contacts with a VisitorId and an active status; anything else
        // clears it.
        Presence = Contact.VisitorId is not null && VisitorPresenceValues.IsActive(status) ? status : null;
    }

    /// <summary>
    /// Replaces the contact in place, keeping the row's open and presence state, and
    /// raises a change for every property so the bindings refresh.
    /// </summary>
    public void Update(Contact updated)
    {
        Contact = updated;
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }
}
