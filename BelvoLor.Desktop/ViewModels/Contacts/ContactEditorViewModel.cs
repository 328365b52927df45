using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>
/// Form state for editing one contact, errors included.
/// </summary>
public sealed partial class ContactEditorViewModel : ViewModelBase
{
    private readonly Contact _original;

    public ContactEditorViewModel(Contact contact)
    {
        _original = contact;
        // Known types get localized labels; the option's Value stays the raw type string that
        // Changes compares with the original.
        var options = Contact.KnownTypes.Select(t => new ContactTypeOption(t, L.ContactType(t))).ToList();
        // An unknown type is kept as its own option, showing the raw text, so SelectedType still
        // matches it and the picker is not blank.
        if (!string.IsNullOrEmpty(contact.Type) && !Contact.KnownTypes.Contains(contact.Type))
        {
            options.Add(new(contact.Type, contact.Type));
        }
        TypeOptions = options;
        // Nulls become empty strings; Changed treats a null original as empty, so an untouched
        // field never counts as an edit.
        Name = contact.Name ?? string.Empty;
        Email = contact.Email ?? string.Empty;
        Phone = contact.Phone ?? string.Empty;
        Company = contact.Company ?? string.Empty;
        Notes = contact.Notes ?? string.Empty;
        TagsText = string.Join(", ", contact.Tags);
        SelectedType = options.FirstOrDefault(t => t.Value == contact.Type);
    }

    public IReadOnlyList<ContactTypeOption> TypeOptions { get; }
    [ObservableProperty] public partial string Name { get; set; }
    [ObservableProperty] public partial string Email { get; set; }
    [ObservableProperty] public partial string Phone { get; set; }
    [ObservableProperty] public partial string Company { get; set; }
    [ObservableProperty] public partial string Notes { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TagChips), nameof(HasTagChips))]
    public partial string TagsText { get; set; }
    [ObservableProperty] public partial ContactTypeOption? SelectedType { get; set; }

    /// <summary>Can the tags be edited here? No when GHL holds tags we never show, since
    /// saving would silently drop them.</summary>
    public bool CanEditTags => !_original.HasOtherTags;

    /// <summary>
    /// The tags as chips. Parsed from <see cref="TagsText"/> rather than kept separately,
    /// so adding a chip edits the same text the keyboard form writes to.
    /// </summary>
    public IReadOnlyList<string> TagChips => ParseTags(TagsText);
    public bool HasTagChips => TagChips.Count > 0;

    /// <summary>The draft tag being typed in the tag entry.</summary>
    [ObservableProperty] public partial string NewTag { get; set; } = string.Empty;

    /// <summary>Committing on the comma (what people type in the text form) reuses the
    /// same path as Add, so the two stay one behaviour.</summary>
    partial void OnNewTagChanged(string value)
    {
        // A pasted "b,c" commits both tags. AddTag clears NewTag, which re-enters here with no
        // comma, so the recursion stops.
        if (value.Contains(','))
        {
            AddTag();
        }
    }

    [RelayCommand]
    private void AddTag()
    {
        if (!CanEditTags)
        {
            return;
        }
        var parsed = ParseTags(NewTag);
        if (parsed.Count > 0)
        {
            // Distinct keeps the first occurrence and is case-sensitive: "a, b" plus "b,c" gives
            // "a, b, c", and "VIP" and "vip" both stay.
            TagsText = string.Join(", ", TagChips.Concat(parsed).Distinct(System.StringComparer.Ordinal));
        }
        NewTag = string.Empty;
    }

    [RelayCommand]
    private void RemoveTag(string? tag)
    {
        if (CanEditTags)
        {
            // Removes every copy of the tag; a null tag matches nothing.
            TagsText = string.Join(", ", TagChips.Where(t => t != tag));
        }
    }

    /// <summary>Validation and server errors for the form, under the fields.
    /// Notes and Type have no error slot.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEmailError))] public partial string? EmailError { get; private set; }
    public bool HasEmailError => EmailError is not null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGeneralError))] public partial string? GeneralError { get; private set; }
    public bool HasGeneralError => GeneralError is not null;

    /// <summary>The changes to send, or null when nothing has changed or Email is blank.
    /// A cleared Email surfaces as an inline error here; clearing the others is a real
    /// edit.</summary>
    public ContactChanges? Changes()
    {
        // Cleared first, so an error from an earlier attempt does not outlive it.
        ClearErrors();
        if (string.IsNullOrWhiteSpace(Email))
        {
            EmailError = L.ContactEmailRequired;
            return null;
        }
        // The tag list comparison is by value: the tags are re-parsed fresh on every call,
        // so a reference compare would read unchanged tags as changed and resend them on a
        // Notes-only edit.
        var tags = CanEditTags ? ParseTags(TagsText) : null;
        // Notes is compared untrimmed, so added surrounding whitespace counts as an edit. The
        // other fields are trimmed, so " Ann " against "Ann" is unchanged.
        var changes = new ContactChanges(
            Email: Changed(Email.Trim(), _original.Email),
            Name: Changed(Name.Trim(), _original.Name),
            Phone: Changed(Phone.Trim(), _original.Phone),
            Company: Changed(Company.Trim(), _original.Company),
            Type: SelectedType is { } type && type.Value != _original.Type ? type.Value : null,
            Notes: Changed(Notes, _original.Notes),
            Tags: tags is not null && !tags.SequenceEqual(_original.Tags) ? tags : null);
        // All fields null means nothing to send.
        return changes == new ContactChanges(null, null, null, null, null, null, null) ? null : changes;
    }

    /// <summary>Names the field under the error; the shared general line for the rest.</summary>
    public void ShowError(ApiException error, ContactChanges sent)
    {
        ClearErrors();
        // Only ERR_VALIDATION_ERROR sets an error here; any other code leaves both error lines
        // empty.
        if (ContactValidation.FieldOf(error, sent.Email is not null) == "email")
        {
            EmailError = L.ContactFieldInvalid;
        }
        else if (error.Code == "ERR_VALIDATION_ERROR")
        {
            GeneralError = L.ContactInvalid;
        }
    }

    /// <summary>
    /// Example: "a, ,b, a" gives ["a", "b"], with blank entries dropped and duplicates removed
    /// case-sensitively.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string text) =>
        text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Distinct(System.StringComparer.Ordinal).ToList();

    private void ClearErrors()
    {
        EmailError = null;
        GeneralError = null;
    }

    private static string? Changed(string value, string? original) =>
        value == (original ?? string.Empty) ? null : value;
}

/// <summary>Maps the API's error codes to form fields; kept off the form state so it is
/// testable without one.</summary>
internal static class ContactValidation
{
    // ERR_VALIDATION_ERROR does not say which field failed, so the field is inferred:
    // - Email sent  -> the error is shown under the email field
    // - Email unsent -> the other fields could be the failure: show the general error
    //   under the form
    public static string? FieldOf(ApiException error, bool emailSent) =>
        error.Code == "ERR_VALIDATION_ERROR" && emailSent ? "email" : null;
}
