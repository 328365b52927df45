/*
 * Presents a contact's fields to a details view as display strings, each paired with a Has flag so
 * the view can hide empty rows and whole sections. Every text is recomputed from the wrapped
 * Contact on each read, and Shorten turns null into an empty string, so the flags only need length
 * checks. Notes start as a preview, and the toggle command flips ShowAllNotes to switch between
 * the preview and the full text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>
/// Read-only presentation of a <see cref="Contact"/>'s CRM fields.
/// </summary>
public sealed partial class ContactDetails : ViewModelBase
{
    /// <summary>
    /// Longest field text kept whole: a 250-character email shows its first 200 characters plus
    /// "…".
    /// </summary>
    private const int MaxFieldLength = 200;
    private const int NotesPreviewLength = 400;

    public ContactDetails(Contact contact)
    {
        Contact = contact;
        // Tags is assigned once here, unlike the other properties, which read Contact on every
        // access.
        Tags = contact.Tags;
    }

    public Contact     Contact { get; }

    /// <summary>
    /// A null or empty name falls back to the email, then to an empty string.
    /// </summary>
    public string DisplayName    => Shorten(Contact.Name is { Length: > 0 } name ? name : Contact.Email ?? string.Empty);
    public string Email          => Shorten(Contact.Email);
    public bool   HasEmail       => Email.Length > 0;
    public string Phone          => Shorten(Contact.Phone);
    public bool   HasPhone       => Phone.Length > 0;
    /// <summary>
    /// A non-empty linked company name wins over the plain Company field.
    /// </summary>
    public string Company        => Shorten(Contact.CompanyData?.Name is { Length: > 0 } name ? name : Contact.Company);
    public bool   HasCompany     => Company.Length > 0;
    public string Website        => Shorten(Contact.CompanyData?.Website);
    public bool   HasWebsite     => Website.Length > 0;
    public string Industry       => Shorten(Contact.CompanyData?.Industry);
    public bool   HasIndustry    => Industry.Length > 0;
    public string TypeText       => Shorten(L.ContactType(Contact.Type));
    public bool   HasType        => TypeText.Length > 0;
    public IReadOnlyList<string> Tags { get; }
    public bool   HasTags        => Tags.Count > 0;
    public string ScoreText      => Contact.Score?.ToString(L.Culture) ?? string.Empty;
    public bool   HasScore       => ScoreText.Length > 0;
    public string LastActivityText =>
        Contact.LastActivityAt is { } at ? ChatFormatting.ConversationTimestamp(at) : string.Empty;
    public bool   HasLastActivity => LastActivityText.Length > 0;
    public string Initials      => ChatFormatting.Initials(DisplayName);
    /// <summary>
    /// Only non-empty parts are joined, so a contact with a company but no activity shows just the
    /// company name, with no separator.
    /// </summary>
    public string HeaderDetails =>
        string.Join(" · ", new[]
            {
                Company,
                HasLastActivity ? L.ContactHeaderActivity(LastActivityText) : string.Empty
            }
            .Where(text => text.Length > 0));

    public bool HasContactData  => HasEmail || HasPhone || HasCompany || HasWebsite || HasIndustry;
    public bool HasClassification => HasType || HasScore || HasTags || HasLastActivity;

    public bool HasNotes       => !string.IsNullOrWhiteSpace(Contact.Notes);
    public bool HasLongNotes   => (Contact.Notes?.Length ?? 0) > NotesPreviewLength;

    /// <summary>
    /// The generated setter also raises change notifications for NotesText and NotesToggleText, so
    /// the text and button label refresh together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NotesText), nameof(NotesToggleText))]
    public partial bool ShowAllNotes { get; private set; }

    public string NotesText
    {
        get
        {
            var notes = Contact.Notes;
            if (notes is null) return string.Empty;
            // Collapsed 500-character notes show the first 400 characters plus "…"; notes of
            // exactly 400 characters are shown whole.
            return ShowAllNotes || notes.Length <= NotesPreviewLength
                ? notes
                : notes[..NotesPreviewLength] + "…";
        }
    }

    public string NotesToggleText => ShowAllNotes ? L.ShowLess : L.ShowMore;

    [RelayCommand]
    private void ToggleNotes() => ShowAllNotes = !ShowAllNotes;

    private static string Shorten(string? value) =>
        value is null ? string.Empty : value.Length > MaxFieldLength ? value[..MaxFieldLength] + "…" : value;
}
