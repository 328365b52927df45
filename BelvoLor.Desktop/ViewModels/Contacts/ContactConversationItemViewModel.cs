/*
 * Presents one conversation as a row in a contact's list, turning its subject, status and
 * last-message time into localized text. Opening it hands the conversation id to the callback
 * given at construction.
 */
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
namespace BelvoLor.Desktop.ViewModels.Contacts;

public sealed partial class ContactConversationItemViewModel : ViewModelBase
{
    private readonly Conversation conversation;
    private readonly Action<string> open;

    public ContactConversationItemViewModel(Conversation conversation, Action<string> open)
    {
        this.conversation = conversation;
        this.open = open;
    }

    public string Id => conversation.Id;
    /// <summary>
    /// A null or empty subject shows the localized placeholder.
    /// </summary>
    public string Subject => string.IsNullOrEmpty(conversation.Subject) ? L.ConversationWithoutSubject : conversation.Subject;
    public string StatusText => L.Status(conversation.Status);
    /// <summary>
    /// Empty when the conversation has no last-message time.
    /// </summary>
    public string TimeText => conversation.LastMessageAt is DateTimeOffset time ? ChatFormatting.ConversationTimestamp(time) : string.Empty;
    /// <summary>
    /// The toolkit generates an OpenCommand property from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void Open() => open(conversation.Id);
}
