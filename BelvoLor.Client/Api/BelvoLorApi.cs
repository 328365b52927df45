/*
 * Wraps the agent REST API as typed async methods over named HttpClients taken from an
 * IHttpClientFactory. Most methods validate their arguments first, throwing ArgumentException
 * before any request leaves. They then build a relative path with every id passed through Escape
 * and send it through Http, or through LongHttp for dictation. ApiResponse then either checks for
 * success or reads the body. Many answers are read as a JsonElement and picked apart with
 * JsonShapes, mapping each item through a From factory and dropping unmappable ones with OfType.
 * Others deserialize into typed response records. The class keeps no state besides the factory.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;

namespace BelvoLor.Client.Api;

/// <summary>
/// The REST door into the documented agent API.
/// </summary>
public sealed class BelvoLorApi
{
    /// <summary>
    /// Registered name of the client used by every request except dictation. All paths here are
    /// relative, so this named client needs a base address configured for it; HttpClient rejects a
    /// relative URI otherwise.
    /// </summary>
    public const string HttpClientName = "BelvoLor.Api";

    /// <summary>The client that waits as long as a dictation takes.</summary>
    public const string LongHttpClientName = "BelvoLor.Api.Long";

    /// <summary>
    /// Character ceiling, compared with string.Length, that is checked for messages, notes, ticket
    /// comments and the first message of a started conversation.
    /// </summary>
    public const int MaxMessageLength = 10000;
    /// <summary>
    /// Ceiling for the optional note of a user transfer; a longer note throws before the request.
    /// </summary>
    public const int MaxTransferNoteLength = 2000;
    /// <summary>
    /// Ceiling for the draft handed to the copilot improve call.
    /// </summary>
    public const int MaxImproveDraftLength = 5000;
    /// <summary>
    /// Ceiling for the final text of copilot feedback; longer text is cut to this length rather
    /// than rejected.
    /// </summary>
    public const int MaxFeedbackTextLength = 16000;

    /// <summary>The documented maximum page size of the message endpoints.</summary>
    public const int MaxMessagePageSize = 500;

    /// <summary>The largest dictation request that is sent.</summary>
    public const long MaxDictationBytes = 5_000_000;

    /// <summary>
    /// Inclusive lower bound for a dictation: exactly one second passes, 999 milliseconds throws.
    /// </summary>
    public static readonly TimeSpan MinDictation = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Inclusive upper bound for a dictation: exactly 120 seconds passes.
    /// </summary>
    public static readonly TimeSpan MaxDictation = TimeSpan.FromSeconds(120);

    /// <summary>At most ten search hits.</summary>
    public const int MaxKnowledgeSearchResults = 10;

    /// <summary>Queries shorter than two characters are not sent.</summary>
    public const int MinKnowledgeQueryLength = 2;

    /// <summary>The default size of a snippet page.</summary>
    public const int KnowledgeSnippetPageSize = 200;

    /// <summary>A channel's own name, between one and a hundred characters.</summary>
    public const int MaxTeamChannelNameLength = 100;

    /// <summary>A team message carries ordinary message text.</summary>
    public const int MaxTeamMessageLength = 10000;

    /// <summary>At most this many files on one message.</summary>
    public const int MaxTeamFilesPerMessage = 10;

    /// <summary>The largest page the channel and message lists ask for.</summary>
    public const int MaxTeamPageSize = 100;

    /// <summary>The page size used when a call names none.</summary>
    public const int DefaultTeamPageSize = 25;

    /// <summary>At most this many members added in one call.</summary>
    public const int MaxTeamMembersPerCall = 200;

    /// <summary>
    /// Reads one page of contacts using the filter ContactQuery turns into a query string. When the
    /// body lacks "total" the count becomes 0. When it lacks "page", the requested query.Page is
    /// echoed back. For example, asking for page 3 against a body with no page field gives a
    /// ContactPage with page 3.
    /// </summary>
    public async Task<ContactPage> GetContactsAsync(ContactQuery query,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"contacts?{query.ToQueryString()}", cancellationToken)
            .ConfigureAwait(false);
        // Items that Contact.From cannot map come back as null and are dropped by OfType, so the
        // list may hold fewer entries than the host sent.
        var contacts = JsonShapes.Items(body, "contacts")
            .Select(Contact.From).OfType<Contact>().ToList();
        return new ContactPage(contacts,
            JsonShapes.Int(body, "total") ?? 0,
            JsonShapes.Int(body, "page") ?? query.Page);
    }

    /// <summary>
    /// Returns null only when the answer has no "contact" object or Contact.From rejects it; an
    /// HTTP error still throws from ApiResponse.
    /// </summary>
    public async Task<Contact?> GetContactAsync(string contactId,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"contacts/{Escape(contactId)}", cancellationToken)
            .ConfigureAwait(false);
        return JsonShapes.Object(body, "contact") is { } contact ? Contact.From(contact) : null;
    }

    /// <summary>
    /// The one contact of a visitor, or none. A visitor without a contact is
    /// not an error.
    /// </summary>
    public async Task<Contact?> GetContactByVisitorAsync(string visitorId,
        CancellationToken cancellationToken = default)
    {
        // Only a 404 whose error code is ERR_NOT_FOUND becomes a null result. Any other failure,
        // including a 404 with a different code, propagates as the ApiException.
        try
        {
            var body = await GetAsync<JsonElement>(
                $"contacts/by-visitor/{Escape(visitorId)}", cancellationToken).ConfigureAwait(false);
            return JsonShapes.Object(body, "contact") is { } contact ? Contact.From(contact) : null;
        }
        catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound
                                      && ex.Code == "ERR_NOT_FOUND")
        {
            return null;
        }
    }

    /// <summary>
    /// Creates a contact from the draft's JSON and reads the created contact back through
    /// ReadContactAsync.
    /// </summary>
    public async Task<Contact?> CreateContactAsync(ContactDraft draft, CancellationToken cancellationToken = default)
    {
        // A whitespace-only address counts as missing, so it throws just like null or empty.
        if (string.IsNullOrWhiteSpace(draft.Email))
        {
            // The only required field.
            throw new ArgumentException("A contact needs an e-mail address.", nameof(draft));
        }

        // The body is whatever ToJson builds; unlike most calls here, no BelvoLorJson.Options are
        // passed.
        using var response = await Http.PostAsJsonAsync("contacts", draft.ToJson(), cancellationToken)
            .ConfigureAwait(false);
        return await ReadContactAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends only the fields ContactChanges puts into its JSON, with a PUT, and returns the contact
    /// as the host reports it afterwards.
    /// </summary>
    public async Task<Contact?> UpdateContactAsync(string contactId, ContactChanges changes,
        CancellationToken cancellationToken = default)
    {
        var body = changes.ToJson();
        // An empty change set is rejected locally instead of sending a PUT that would alter
        // nothing.
        if (body.Count == 0)
        {
            throw new ArgumentException("Nothing to change.", nameof(changes));
        }

        using var response = await Http.PutAsJsonAsync($"contacts/{Escape(contactId)}", body, cancellationToken)
            .ConfigureAwait(false);
        return await ReadContactAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a contact; <see cref="RestoreContactAsync"/> brings it back.
    /// </summary>
    public async Task DeleteContactAsync(string contactId, CancellationToken cancellationToken = default)
    {
        // No body is read; a non-success status throws through EnsureSuccessAsync.
        using var response = await Http.DeleteAsync($"contacts/{Escape(contactId)}", cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Contact?> RestoreContactAsync(string contactId, CancellationToken cancellationToken = default)
    {
        // A POST with no content; the answer carries the restored contact under "contact".
        using var response = await Http.PostAsync($"contacts/{Escape(contactId)}/restore", null, cancellationToken)
            .ConfigureAwait(false);
        return await ReadContactAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared reader for create, update and restore. It reads the body, throwing on a failed status
    /// inside ApiResponse, and maps the "contact" object. It returns null when that wrapper is
    /// absent.
    /// </summary>
    private static async Task<Contact?> ReadContactAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        return JsonShapes.Object(body, "contact") is { } contact ? Contact.From(contact) : null;
    }

    /// <summary>
    /// The only state of the class; every request takes a fresh client from it.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public BelvoLorApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// A new client per access is the usual IHttpClientFactory pattern, since the factory pools the
    /// underlying handlers.
    /// </summary>
    private HttpClient Http => _httpClientFactory.CreateClient(HttpClientName);

    /// <summary>
    /// Used only by DictateAsync, so a long transcription does not fall under the timeout of the
    /// standard client.
    /// </summary>
    private HttpClient LongHttp => _httpClientFactory.CreateClient(LongHttpClientName);

    public async Task<UserInfo> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        var response = await GetAsync<ProfileResponse>("profile", cancellationToken).ConfigureAwait(false);
        // A response without a user is treated as a failure instead of returning null.
        return response.User ?? throw new InvalidOperationException("The profile response contained no user.");
    }

    public async Task<IReadOnlyList<TenantMembership>> GetTenantsAsync(CancellationToken cancellationToken = default)
    {
        // A missing tenant list becomes an empty list, so callers never see null.
        var response = await GetAsync<TenantListResponse>("tenant/switch", cancellationToken).ConfigureAwait(false);
        return response.Tenants ?? [];
    }

    public async Task<PagedResult<Conversation>> GetConversationsAsync(ConversationQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        // A null query means the defaults of ConversationQuery.
        query ??= new ConversationQuery();
        var response = await GetAsync<ConversationListResponse>($"conversations?{query.ToQueryString()}", cancellationToken)
            .ConfigureAwait(false);
        // The page size stored in the result is the one requested in the query, not one reported
        // by the host.
        return new PagedResult<Conversation>(response.Conversations ?? [], response.Total, response.Page, query.PageSize);
    }

    /// <summary>
    /// The counts body is deserialized straight into ConversationCounts with no wrapper.
    /// </summary>
    public Task<ConversationCounts> GetConversationCountsAsync(CancellationToken cancellationToken = default) =>
        GetAsync<ConversationCounts>("conversations/count", cancellationToken);

    public async Task<Conversation> GetConversationAsync(string conversationId,
        CancellationToken cancellationToken = default)
    {
        var response = await GetAsync<ConversationResponse>($"conversations/{Escape(conversationId)}",
            cancellationToken).ConfigureAwait(false);
        return response.Conversation ?? throw new InvalidOperationException("The response contained no conversation.");
    }

    public async Task UpdateConversationAsync(string conversationId, ConversationUpdate update,
        CancellationToken cancellationToken = default)
    {
        // Serialized with BelvoLorJson.Options; the answer body is ignored and only a failing
        // status throws.
        using var response = await Http.PutAsJsonAsync(
            $"conversations/{Escape(conversationId)}", update, BelvoLorJson.Options, cancellationToken).ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The target user goes in an AssignRequest body; the other conversation actions below post no
    /// content at all.
    /// </summary>
    public Task AssignConversationAsync(string conversationId, string userId, CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/assign", new AssignRequest(userId), cancellationToken);

    public Task TakeOverConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/takeover", null, cancellationToken);

    public Task ResumeAiAsync(string conversationId, CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/resume-ai", null, cancellationToken);

    public Task CloseConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/close", null, cancellationToken);

    public Task ReopenConversationAsync(string conversationId, CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/reopen", null, cancellationToken);

    public async Task<Note?> AddNoteAsync(string conversationId, string content,
        CancellationToken cancellationToken = default)
    {
        // The length check happens before any request, so an overlong note never reaches the host.
        if (content.Length > MaxMessageLength)
        {
            throw new ArgumentException($"Notes are limited to {MaxMessageLength} characters.", nameof(content));
        }

        using var response = await Http.PostAsJsonAsync(
            "notes", new NoteRequest(conversationId, content), BelvoLorJson.Options, cancellationToken).ConfigureAwait(false);
        // ReadOptionalAsync may yield no parsed body, in which case the method returns null
        // instead of throwing.
        var parsed = await ApiResponse.ReadOptionalAsync<NoteResponse>(response, cancellationToken).ConfigureAwait(false);
        return parsed?.Note;
    }

    public async Task<IReadOnlyList<Note>> GetNotesAsync(string conversationId,
        CancellationToken cancellationToken = default)
    {
        var response = await GetAsync<NotesResponse>($"notes/{Escape(conversationId)}", cancellationToken)
            .ConfigureAwait(false);
        // A missing notes array becomes an empty list.
        return response.Notes ?? [];
    }

    public async Task DeleteNoteAsync(string noteId, CancellationToken cancellationToken = default)
    {
        using var response = await Http.DeleteAsync($"notes/{Escape(noteId)}", cancellationToken).ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PagedResult<Message>> GetMessagesAsync(string conversationId, int page = 1, int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        // Formatting with the invariant culture keeps page and page_size as plain ASCII digits
        // whatever the thread's culture. The pageSize given is passed through unchanged.
        var response = await GetAsync<MessageListResponse>(
            string.Create(CultureInfo.InvariantCulture,
                $"messages/{Escape(conversationId)}?page={page}&page_size={pageSize}"), cancellationToken).ConfigureAwait(false);
        return new PagedResult<Message>(response.Messages ?? [], response.Total, response.Page, pageSize);
    }

    /// <summary>
    /// One page of history that also carries the reactions of its own
    /// messages.
    /// </summary>
    public async Task<MessageHistory> GetConversationHistoryAsync(string conversationId, int page = 1,
        int pageSize = 100, CancellationToken cancellationToken = default)
    {
        // The same request as GetMessagesAsync. Here the response's Reactions are also turned into
        // a map by MessageReaction.ReadMap and attached to the history.
        var response = await GetAsync<MessageListResponse>(
            string.Create(CultureInfo.InvariantCulture,
                $"messages/{Escape(conversationId)}?page={page}&page_size={pageSize}"), cancellationToken).ConfigureAwait(false);
        return new MessageHistory(response.Messages ?? [], response.Total, response.Page, pageSize,
            MessageReaction.ReadMap(response.Reactions));
    }

    /// <summary>
    /// The single reactions route. The host adds or removes the reaction, so
    /// the client sends nothing but the emoji; an unknown key is not sent.
    /// </summary>
    public async Task<ReactionToggle> ToggleReactionAsync(string messageId, string emoji,
        CancellationToken cancellationToken = default)
    {
        // The emoji is checked against ReactionKeys before any request, so an unknown key throws
        // locally.
        if (!ReactionKeys.IsKnown(emoji))
        {
            throw new ArgumentException("Only the six described reaction keys are sent.", nameof(emoji));
        }

        using var response = await Http.PostAsJsonAsync(
               $"reactions/{Escape(messageId)}", new ReactionRequest(emoji), BelvoLorJson.Options, cancellationToken)
           .ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        var action = JsonShapes.Text(body, "action");
        // Any action other than "add" or "remove", including a missing one, becomes null. The
        // emoji is the one the host answered with, which may be null.
        return new ReactionToggle(action is "add" or "remove" ? action : null,
            JsonShapes.Text(body, "emoji"));
    }

    public async Task<Message?> SendMessageAsync(string conversationId, string content,
        CancellationToken cancellationToken = default)
    {
        if (content.Length > MaxMessageLength)
        {
            throw new ArgumentException($"Messages are limited to {MaxMessageLength} characters.", nameof(content));
        }

        // The message type is always "text" here; files go through the upload and confirm calls
        // instead.
        var request = new SendMessageRequest(conversationId, content, "text");
        using var response = await Http.PostAsJsonAsync("messages", request, BelvoLorJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var parsed = await ApiResponse.ReadOptionalAsync<MessageResponse>(response, cancellationToken).ConfigureAwait(false);
        return parsed?.Message;
    }

    public async Task MarkMessagesReadAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        // A POST with no content; only a failing status matters.
        using var response = await Http.PostAsync($"messages/{Escape(conversationId)}/read", null, cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// First step of a conversation file upload. It registers name, MIME type, size and
    /// conversation with the host and returns a ticket holding the new file id and the URL to
    /// upload to. That same file id is what ConfirmFileUploadAsync takes.
    /// </summary>
    public async Task<FileUploadTicket> StartFileUploadAsync(string conversationId, string fileName, string mimeType,
        long size, CancellationToken cancellationToken = default)
    {
        using var response = await Http.PostAsJsonAsync(
                "files/upload", new FileUploadRequest(fileName, mimeType, size, conversationId), BelvoLorJson.Options,
                cancellationToken)
            .ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        var file = JsonShapes.Object(body, "file");
        // The id is read from file.id first and from a top-level file_id second. When neither is
        // present, the method throws instead of returning a ticket that cannot be confirmed.
        var fileId = JsonShapes.Text(file, "id") ?? JsonShapes.Text(body, "file_id")
            ?? throw new InvalidOperationException("The upload response contained no file id.");
        // upload_url is read with JsonFields.String and turned into a Uri by
        // FileTransferClient.ParseUrl.
        return new FileUploadTicket(fileId, FileTransferClient.ParseUrl(JsonFields.String(body, "upload_url")));
    }

    public async Task<Message?> ConfirmFileUploadAsync(string fileId, string conversationId,
        CancellationToken cancellationToken = default)
    {
        // Confirms an uploaded file for the conversation; the answer may carry the message that
        // now holds the file, else null.
        using var response = await Http.PostAsJsonAsync(
                "files/confirm", new FileConfirmRequest(fileId, conversationId), BelvoLorJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var parsed = await ApiResponse.ReadOptionalAsync<MessageResponse>(response, cancellationToken).ConfigureAwait(false);
        return parsed?.Message;
    }

    public async Task<Uri> GetFileDownloadUrlAsync(string fileId, CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"files/{Escape(fileId)}/download", cancellationToken).ConfigureAwait(false);
        // The download link is read from download_url and parsed the same way as the upload URL.
        return FileTransferClient.ParseUrl(JsonFields.String(body, "download_url"));
    }

    public async Task<IReadOnlyList<AppNotification>> GetNotificationsAsync(int page = 1, int pageSize = 30,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>(
                string.Create(CultureInfo.InvariantCulture, $"notifications?page={page}&page_size={pageSize}"),
                cancellationToken)
            .ConfigureAwait(false);
        // Notifications that AppNotification.From cannot map are dropped.
        return JsonShapes.Items(body, "notifications").Select(AppNotification.From).OfType<AppNotification>().ToList();
    }

    public async Task<int> GetUnreadNotificationCountAsync(CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>("notifications/unread-count", cancellationToken).ConfigureAwait(false);
        // Accepts several answer shapes in order: "count", then "unread_count", then "unread",
        // then a bare number as the whole body. Anything else gives 0. For example,
        // {"unread_count":4} yields 4 and a body of just 7 yields 7.
        return JsonShapes.Int(body, "count") ?? JsonShapes.Int(body, "unread_count") ?? JsonShapes.Int(body, "unread")
            ?? (body.ValueKind == JsonValueKind.Number && body.TryGetInt32(out var bare) ? bare : 0);
    }

    public Task MarkNotificationReadAsync(string notificationId, CancellationToken cancellationToken = default) =>
        PostAsync($"notifications/{Escape(notificationId)}/read", null, cancellationToken);

    public Task MarkAllNotificationsReadAsync(CancellationToken cancellationToken = default) =>
        PostAsync("notifications/read-all", null, cancellationToken);

    public async Task<string?> GetAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>("profile/availability", cancellationToken).ConfigureAwait(false);
        // The status is taken from the top level first, then from a nested "availability" object;
        // with neither it is null.
        return JsonShapes.Text(body, "status") ?? JsonShapes.Text(JsonShapes.Object(body, "availability"), "status");
    }

    public async Task SetAvailabilityAsync(string status, CancellationToken cancellationToken = default)
    {
        // Values outside AvailabilityStatuses.All throw ArgumentOutOfRangeException before any
        // request.
        if (!AvailabilityStatuses.All.Contains(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Documented values: online, busy, offline.");
        }

        using var response = await Http.PutAsJsonAsync("profile/availability", new AvailabilityRequest(status), BelvoLorJson.Options, cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CannedResponse>> GetCannedResponsesAsync(
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>("canned-responses", cancellationToken).ConfigureAwait(false);
        // Canned responses that CannedResponse.From cannot map are dropped.
        return JsonShapes.Items(body, "canned_responses")
            .Select(CannedResponse.From).OfType<CannedResponse>().ToList();
    }

    public async Task<IReadOnlyList<TeamMember>> GetTeamMembersAsync(CancellationToken cancellationToken = default)
    {
        // include=presence asks for presence alongside each member in the same answer.
        var body = await GetAsync<JsonElement>("team/members?include=presence",
            cancellationToken).ConfigureAwait(false);
        return JsonShapes.Items(body, "members").Select(TeamMember.From).OfType<TeamMember>().ToList();
    }

    public async Task<IReadOnlyList<Department>> GetDepartmentsAsync(CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>("departments", cancellationToken).ConfigureAwait(false);
        return JsonShapes.Items(body, "departments").Select(Department.From).OfType<Department>().ToList();
    }

    /// <summary>A transfer names either a <c>user_id</c> or a <c>department_id</c>.</summary>
    public Task TransferConversationAsync(string conversationId, string userId,
        string? note = null, CancellationToken cancellationToken = default)
    {
        // A null note passes, because a lifted comparison with null is false.
        if (note?.Length > MaxTransferNoteLength)
        {
            throw new ArgumentException($"Transfer notes are limited to {MaxTransferNoteLength} characters.", nameof(note));
        }

        // A blank note is sent as null. The department slot stays null, so only user_id names the
        // target.
        var request = new TransferRequest(userId, string.IsNullOrWhiteSpace(note) ? null : note, null);
        return PostAsync($"conversations/{Escape(conversationId)}/transfer", request, cancellationToken);
    }

    /// <summary>
    /// The mirror of a user transfer: user and note are null and only the department id is set.
    /// </summary>
    public Task TransferToDepartmentAsync(string conversationId, string departmentId,
        CancellationToken cancellationToken = default) =>
        PostAsync($"conversations/{Escape(conversationId)}/transfer", new TransferRequest(null, null, departmentId),
            cancellationToken);

    /// <summary>
    /// Ticket page; a missing total becomes 0 and a missing page echoes the requested page.
    /// </summary>
    public async Task<TicketPage> GetTicketsAsync(int page = 1, int pageSize = 25,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>(
                string.Create(CultureInfo.InvariantCulture, $"tickets?page={page}&page_size={pageSize}"),
                cancellationToken)
            .ConfigureAwait(false);
        var tickets = JsonShapes.Items(body, "tickets").Select(Ticket.From).OfType<Ticket>().ToList();
        return new TicketPage(tickets, JsonShapes.Int(body, "total") ?? 0, JsonShapes.Int(body, "page") ?? page);
    }

    public async Task<Ticket?> GetTicketAsync(string ticketId, CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"tickets/{Escape(ticketId)}", cancellationToken).ConfigureAwait(false);
        // Returns null when the answer has no "ticket" object.
        return JsonShapes.Object(body, "ticket") is { } ticket ? Ticket.From(ticket) : null;
    }

    public async Task<IReadOnlyList<TicketComment>> GetTicketCommentsAsync(string ticketId,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"tickets/{Escape(ticketId)}/comments", cancellationToken).ConfigureAwait(false);
        // Comments that TicketComment.From cannot map are dropped.
        return JsonShapes.Items(body, "comments").Select(TicketComment.From).OfType<TicketComment>().ToList();
    }

    /// <summary>
    /// isInternal travels in the request body alongside the content; the created comment is read
    /// back from "comment".
    /// </summary>
    public async Task<TicketComment?> AddTicketCommentAsync(string ticketId, string content, bool isInternal,
        CancellationToken cancellationToken = default)
    {
        if (content.Length > MaxMessageLength)
        {
            throw new ArgumentException($"Comments are limited to {MaxMessageLength} characters.", nameof(content));
        }

        using var response = await Http.PostAsJsonAsync(
                $"tickets/{Escape(ticketId)}/comments", new TicketCommentRequest(content, isInternal), BelvoLorJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        return JsonShapes.Object(body, "comment") is { } comment ? TicketComment.From(comment) : null;
    }

    public Task ResolveTicketAsync(string ticketId, CancellationToken cancellationToken = default) =>
        PostAsync($"tickets/{Escape(ticketId)}/resolve", null, cancellationToken);

    /// <summary>
    /// The whole counts body goes to TicketCounts.From, which picks its own fields.
    /// </summary>
    public async Task<TicketCounts> GetTicketCountsAsync(CancellationToken cancellationToken = default) =>
        TicketCounts.From(await GetAsync<JsonElement>("tickets/count", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The whole status body is read by CopilotStatus.From.
    /// </summary>
    public async Task<CopilotStatus> GetCopilotStatusAsync(CancellationToken cancellationToken = default) =>
        CopilotStatus.From(await GetAsync<JsonElement>("ai/copilot/status", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Suggest, summarize and sentiment share CopilotAsync: a POST with no body whose whole answer
    /// goes to the given From method.
    /// </summary>
    public Task<CopilotSuggestion?> SuggestReplyAsync(string conversationId,
        CancellationToken cancellationToken = default) =>
        CopilotAsync($"ai/copilot/conversations/{Escape(conversationId)}/suggest", CopilotSuggestion.From, cancellationToken);

    public Task<CopilotSummary?> SummarizeConversationAsync(string conversationId,
        CancellationToken cancellationToken = default) =>
        CopilotAsync($"ai/copilot/conversations/{Escape(conversationId)}/summarize", CopilotSummary.From, cancellationToken);

    public Task<CopilotSentiment?> AnalyzeSentimentAsync(string conversationId,
        CancellationToken cancellationToken = default) =>
        CopilotAsync($"ai/copilot/conversations/{Escape(conversationId)}/sentiment", CopilotSentiment.From, cancellationToken);

    public async Task<CopilotImprovement?> ImproveDraftAsync(string draft, string? tone = null,
        CancellationToken cancellationToken = default)
    {
        // The draft limit is checked before the request.
        if (draft.Length > MaxImproveDraftLength)
        {
            throw new ArgumentException($"Drafts are limited to {MaxImproveDraftLength} characters.", nameof(draft));
        }

        using var response = await Http.PostAsJsonAsync(
            "ai/copilot/improve", new CopilotImproveRequest(draft, tone), BelvoLorJson.Options, cancellationToken).ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        // The whole answer body is handed to CopilotImprovement.From.
        return CopilotImprovement.From(body);
    }

    public Task SendCopilotFeedbackAsync(string suggestionId, CopilotFeedback action, string? finalText = null,
        CancellationToken cancellationToken = default)
    {
        // Overlong feedback text is truncated, not rejected: 16,050 characters become the first
        // 16,000. A null text passes through unchanged.
        if (finalText?.Length > MaxFeedbackTextLength)
        {
            finalText = finalText[..MaxFeedbackTextLength];
        }

        // The enum maps to the wire strings. Any value outside the three named ones throws before
        // a request is made.
        var value = action switch
        {
            CopilotFeedback.Accepted => "accepted",
            CopilotFeedback.Edited => "edited",
            CopilotFeedback.Dismissed => "dismissed",
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
        return PostAsync($"ai/copilot/suggestions/{Escape(suggestionId)}/feedback",
            new CopilotFeedbackRequest(value, finalText), cancellationToken);
    }

    /// <summary>
    /// Generic copilot POST without content. The read delegate receives the entire body, not a
    /// wrapper, so each From method must handle the answer's shape itself.
    /// </summary>
    private async Task<T?> CopilotAsync<T>(string path, Func<JsonElement, T> read,
        CancellationToken cancellationToken) where T : class
    {
        using var response = await Http.PostAsync(path, null, cancellationToken).ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        return read(body);
    }

    private async Task PostAsync(string path, object? body, CancellationToken cancellationToken)
    {
        // Serializing with body.GetType() writes the runtime type's properties rather than those
        // of object. A null body sends the POST with no content at all.
        using var content = body is null ? null : JsonContent.Create(body, body.GetType(), options: BelvoLorJson.Options);
        using var response = await Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared GET. ApiResponse.ReadAsync turns the response into T and is where failing statuses
    /// surface as exceptions.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await ApiResponse.ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// EscapeDataString percent-encodes characters such as '/', '?' and '#', so an id always stays
    /// one path segment or one query value.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    /// <summary>
    /// The recording leaves as one <c>multipart/form-data</c> request — the
    /// WAV audio first, the millisecond count and the language beside it —
    /// and the transcript comes back as text.
    /// </summary>
    public async Task<Dictation> DictateAsync(string conversationId, byte[] wav, TimeSpan duration, string language,
        CancellationToken cancellationToken = default)
    {
        // An empty byte array is rejected before any other check.
        if (wav.Length == 0)
        {
            throw new ArgumentException("The recording is empty.", nameof(wav));
        }

        // The language must pass MessageTranslations.IsLanguageCode; anything else throws before
        // the form is built.
        if (!MessageTranslations.IsLanguageCode(language))
        {
            throw new ArgumentException("The language must be a two-letter code.", nameof(language));
        }

        // Both bounds are inclusive, so exactly one second or exactly 120 seconds is accepted.
        if (duration < MinDictation || duration > MaxDictation)
        {
            throw new ArgumentException("The recording must be 1 to 120 seconds long.", nameof(duration));
        }

        using var audio = new ByteArrayContent(wav);
        // Marks the audio part as audio/wav so the host can tell the file part from the plain text
        // fields.
        audio.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        // Three parts go into one form: the audio file, duration_ms and language. The duration is
        // truncated, not rounded, to whole milliseconds; 2.5678 seconds becomes 2567.
        using var form = new MultipartFormDataContent
        {
            { audio, "audio", "diktat.wav" },
            { new StringContent(((long)duration.TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture)),
              "duration_ms" },
            { new StringContent(language), "language" },
        };

        // Buffering the form makes ContentLength known. The size counted includes boundaries and
        // part headers, so a WAV just under 5,000,000 bytes can still push the request over. An
        // unknown length is rejected as well.
        await form.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        if (form.Headers.ContentLength is not { } size || size > MaxDictationBytes)
        {
            // Checked before sending, so an oversized request never leaves.
            throw new ArgumentException("The request would be larger than 5 MB.", nameof(wav));
        }

        // Sent through LongHttp so the standard client's timeout does not cut off a long
        // transcription.
        using var response = await LongHttp.PostAsync($"conversations/{Escape(conversationId)}/dictate", form, cancellationToken)
            .ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        // A missing transcript becomes an empty string rather than null.
        var text = JsonShapes.Text(body, "text") ?? string.Empty;
        // duration_seconds is read only when the body is an object and the field is a JSON number;
        // otherwise it is null.
        var seconds = body.ValueKind == JsonValueKind.Object
                      && body.TryGetProperty("duration_seconds", out var d) && d.ValueKind == JsonValueKind.Number
            ? d.GetDouble()
            : (double?)null;
        return new Dictation(text, seconds);
    }

    /// <summary>
    /// The knowledge base articles matching the query. A one-character or
    /// empty query returns nothing without the host ever being asked.
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeSearchHit>> SearchKnowledgeAsync(string query, int limit = 10,
        CancellationToken cancellationToken = default)
    {
        // Trimming comes first, so "  a  " counts as one character and returns an empty list with
        // no request.
        query = query.Trim();
        if (query.Length < MinKnowledgeQueryLength)
        {
            return [];
        }

        // Clamped to the ceiling, never to zero.
        var bounded = Math.Clamp(limit, 1, MaxKnowledgeSearchResults)
            .ToString(CultureInfo.InvariantCulture);
        // Besides the escaped query, types=articles restricts the search to articles. The clamped
        // limit means 0 is sent as 1 and 50 as 10.
        var body = await GetAsync<JsonElement>($"search?q={Escape(query)}&types=articles&limit={bounded}", cancellationToken)
            .ConfigureAwait(false);
        // KnowledgeSearchHit.ListFrom reads the whole answer body.
        return KnowledgeSearchHit.ListFrom(body);
    }

    /// <summary>One entry, including its content.</summary>
    public async Task<KnowledgeArticle?> GetKnowledgeArticleAsync(string articleId,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"knowledge-base/articles/{Escape(articleId)}", cancellationToken)
            .ConfigureAwait(false);
        // KnowledgeArticle.From receives the "article" object, or null when the wrapper is
        // missing.
        return KnowledgeArticle.From(JsonShapes.Object(body, "article"));
    }

    /// <summary>
    /// One page of snippets; without a total in the response the count of the
    /// page stands in.
    /// </summary>
    public async Task<KnowledgeSnippetPage> GetKnowledgeSnippetsAsync(int page = 1,
        int pageSize = KnowledgeSnippetPageSize, CancellationToken cancellationToken = default)
    {
        // Page and page size are formatted with the invariant culture and sent as given. When the
        // answer has no total, the page's own count is used: twelve snippets and no total give a
        // total of 12.
        var body = await GetAsync<JsonElement>($"knowledge-base/snippets?page={page.ToString(CultureInfo.InvariantCulture)}" +
                                               $"&page_size={pageSize.ToString(CultureInfo.InvariantCulture)}", cancellationToken)
            .ConfigureAwait(false);
        var snippets = JsonShapes.Items(body, "snippets")
            .Select(s => KnowledgeSnippet.From(s)).OfType<KnowledgeSnippet>().ToList();
        return new KnowledgeSnippetPage(snippets, JsonShapes.Int(body, "total") ?? snippets.Count,
            JsonShapes.Int(body, "page") ?? page);
    }

    /// <summary>One snippet, including its pasteable body.</summary>
    public async Task<KnowledgeSnippet?> GetKnowledgeSnippetAsync(string snippetId,
        CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"knowledge-base/snippets/{Escape(snippetId)}", cancellationToken)
            .ConfigureAwait(false);
        // KnowledgeSnippet.From receives the "snippet" object, or null when it is absent.
        return KnowledgeSnippet.From(JsonShapes.Object(body, "snippet"));
    }

    /// <summary>The user's own notification preferences.</summary>
    public async Task<NotificationPreferences> GetNotificationPreferencesAsync(
        CancellationToken cancellationToken = default) =>
        NotificationPreferences.From(await GetAsync<JsonElement>("me/notification-preferences",
            cancellationToken).ConfigureAwait(false));

    /// <summary>Saves the notification preferences in one request.</summary>
    public async Task SaveNotificationPreferencesAsync(NotificationPreferences preferences,
        CancellationToken cancellationToken = default)
    {
        // The body comes from ToPutBody and is sent without BelvoLorJson.Options; only a failing
        // status is reported.
        using var response = await Http.PutAsJsonAsync("me/notification-preferences", preferences.ToPutBody(), cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    // --- Team chat ---------------------------------------------------------

    /// <summary>
    /// One page of a member's channels, addressed by cursor rather than by
    /// offset.
    /// </summary>
    public async Task<TeamPage<TeamChannel>> GetTeamChannelsAsync(string? cursor = null,
        int limit = DefaultTeamPageSize, CancellationToken cancellationToken = default)
    {
        // TeamPath clamps the limit and adds the cursor. TeamChatShapes.Page reads the items and
        // the next cursor from the answer.
        var body = await GetAsync<JsonElement>(TeamPath("team-chat/channels", cursor, limit), cancellationToken)
            .ConfigureAwait(false);
        return TeamChatShapes.Page(body, item => TeamChannel.From(item));
    }

    /// <summary>One channel of the member's own.</summary>
    public async Task<TeamChannel?> GetTeamChannelAsync(string channelId, CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>($"team-chat/channels/{Escape(channelId)}", cancellationToken)
            .ConfigureAwait(false);
        // TeamChannel.From receives the "channel" object, or null when the answer lacks it.
        return TeamChannel.From(JsonShapes.Object(body, "channel"));
    }

    /// <summary>One page of a channel's messages, addressed by cursor.</summary>
    public async Task<TeamPage<TeamMessage>> GetTeamMessagesAsync(string channelId, string? cursor = null,
        int limit = DefaultTeamPageSize, CancellationToken cancellationToken = default)
    {
        // Same cursor paging as the channel list, scoped to one escaped channel id.
        var body = await GetAsync<JsonElement>(TeamPath($"team-chat/channels/{Escape(channelId)}/messages", cursor, limit),
            cancellationToken).ConfigureAwait(false);
        return TeamChatShapes.Page(body, item => TeamMessage.From(item));
    }

    /// <summary>
    /// Sends text, files or a conversation reference to a channel.
    /// </summary>
    public async Task<TeamMessage?> SendTeamMessageAsync(string channelId, string? content,
        string? conversationId = null, IReadOnlyList<string>? fileIds = null, CancellationToken cancellationToken = default)
    {
        // A null content skips this check, because the lifted comparison is false.
        if (content?.Length > MaxTeamMessageLength)
        {
            throw new ArgumentException($"Team messages are limited to {MaxTeamMessageLength} characters.",
                nameof(content));
        }

        if (fileIds?.Count > MaxTeamFilesPerMessage)
        {
            throw new ArgumentException($"At most {MaxTeamFilesPerMessage} files per message.", nameof(fileIds));
        }

        // At least one must be present: non-blank content, a conversationId, or a non-empty file
        // list. A blank text with one file id passes.
        if (string.IsNullOrWhiteSpace(content) && conversationId is null
                                               && fileIds is not { Count: > 0 })
        {
            // At least one of the three.
            throw new ArgumentException("A team message needs text, files or a conversation.", nameof(content));
        }

        // Blank text and an empty file list are sent as null, so the request carries only the
        // parts actually given.
        var request = new TeamSendRequest(string.IsNullOrWhiteSpace(content) ? null : content, conversationId,
            fileIds is { Count: > 0 } ? fileIds : null);
        // The created message is read from the "message" wrapper of the answer.
        return await PostForAsync($"team-chat/channels/{Escape(channelId)}/messages", request, "message",
            TeamMessage.From, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Replaces the text of a team message.</summary>
    public Task<TeamMessage?> EditTeamMessageAsync(string messageId, string content,
        CancellationToken cancellationToken = default)
    {
        // An edit cannot blank a message; unlike sending, text is the only thing an edit carries.
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("An edited team message needs text.", nameof(content));
        }

        if (content.Length > MaxTeamMessageLength)
        {
            throw new ArgumentException($"Team messages are limited to {MaxTeamMessageLength} characters.",
                nameof(content));
        }

        // Sent as a PATCH; the edited message comes back under "message".
        return PatchForAsync($"team-chat/messages/{Escape(messageId)}", new TeamEditRequest(content), "message",
            TeamMessage.From, cancellationToken);
    }

    /// <summary>Deletes a team message.</summary>
    public async Task DeleteTeamMessageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        // Only a failing status is reported; nothing is read from the answer.
        using var response = await Http.DeleteAsync($"team-chat/messages/{Escape(messageId)}", cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The same answer shape as the conversation file upload.
    /// </summary>
    public async Task<FileUploadTicket> StartTeamFileUploadAsync(string fileName, string mimeType, long size,
        CancellationToken cancellationToken = default)
    {
        // Uses the same files/upload route as conversation files but without a conversation id.
        using var response = await Http.PostAsJsonAsync(
                "files/upload", new TeamUploadRequest(fileName, mimeType, size), BelvoLorJson.Options, cancellationToken)
            .ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        // Unlike StartFileUploadAsync, only file.id is read here, with no top-level file_id
        // fallback.
        return new FileUploadTicket(
            JsonShapes.Text(JsonShapes.Object(body, "file"), "id")
                ?? throw new InvalidOperationException("The upload response contained no file id."),
            FileTransferClient.ParseUrl(JsonFields.String(body, "upload_url")));
    }

    /// <summary>
    /// The metadata of a team file; <c>download=true</c> also asks for a
    /// download URL.
    /// </summary>
    public async Task<TeamFile?> GetTeamFileAsync(string fileId, bool download = false,
        CancellationToken cancellationToken = default)
    {
        // The download flag is added only when true, so a plain metadata request carries no query
        // string.
        var suffix = download ? "?download=true" : string.Empty;
        var body = await GetAsync<JsonElement>($"team-chat/files/{Escape(fileId)}{suffix}", cancellationToken)
            .ConfigureAwait(false);
        // TeamFile.From receives the "file" object, or null when it is absent.
        return TeamFile.From(JsonShapes.Object(body, "file"));
    }

    /// <summary>
    /// Marks the channel read up to the named message.
    /// </summary>
    public Task MarkTeamChannelReadAsync(string channelId, string messageId,
        CancellationToken cancellationToken = default) =>
        PostAsync($"team-chat/channels/{Escape(channelId)}/read", new TeamReadRequest(messageId), cancellationToken);

    /// <summary>The all-channel badge, or none when the answer carries no valid number.</summary>
    public async Task<int?> GetTeamUnreadCountAsync(CancellationToken cancellationToken = default)
    {
        var body = await GetAsync<JsonElement>("team-chat/unread", cancellationToken).ConfigureAwait(false);
        // Negative or missing counts give null, so a caller can tell an unusable answer from a
        // real zero.
        return JsonShapes.Int(body, "unread_count") is { } count && count >= 0 ? count : null;
    }

    /// <summary>
    /// The member's personal one-to-one channel with another member.
    /// </summary>
    public Task<TeamChannel?> OpenTeamDirectChannelAsync(string userId, CancellationToken cancellationToken = default) =>
        PostForAsync("team-chat/direct", new TeamDirectRequest(userId), "channel", TeamChannel.From, cancellationToken);

    /// <summary>
    /// Mutes or unmutes the channel for the member and returns the channel.
    /// </summary>
    public Task<TeamChannel?> SetTeamChannelMutedAsync(string channelId, bool muted,
        CancellationToken cancellationToken = default) =>
        PatchForAsync($"team-chat/channels/{Escape(channelId)}/membership", new TeamMembershipRequest(muted), "channel",
            TeamChannel.From, cancellationToken);

    /// <summary>
    /// Creates a channel with the listed members and returns it.
    /// </summary>
    public Task<TeamChannel?> CreateTeamChannelAsync(string name, IReadOnlyList<string> memberIds,
        CancellationToken cancellationToken = default)
    {
        // The name is validated first, then the member count; an oversized list throws before any
        // request.
        CheckChannelName(name);
        if (memberIds.Count > MaxTeamMembersPerCall)
        {
            throw new ArgumentException($"At most {MaxTeamMembersPerCall} members per call.", nameof(memberIds));
        }

        // An empty list travels as nothing.
        return PostForAsync("team-chat/channels",
            new TeamCreateRequest(name, memberIds.Count > 0 ? memberIds : null), "channel", TeamChannel.From,
            cancellationToken);
    }

    /// <summary>
    /// Renames the channel and/or sets its archive state.
    /// </summary>
    public Task<TeamChannel?> UpdateTeamChannelAsync(string channelId, string? name = null,
        bool? isArchived = null, CancellationToken cancellationToken = default)
    {
        // A name is validated only when one is given, so an archive-only update needs none.
        if (name is not null)
        {
            CheckChannelName(name);
        }

        // At least one of the two changes must be given; a null name with a null archive flag
        // throws.
        if (name is null && isArchived is null)
        {
            throw new ArgumentException("Nothing to change.", nameof(name));
        }

        // Null fields in the request stand for no change to that property.
        return PatchForAsync($"team-chat/channels/{Escape(channelId)}", new TeamChannelUpdateRequest(name, isArchived), "channel",
            TeamChannel.From, cancellationToken);
    }

    /// <summary>Between one and the ceiling of members, returns the channel.</summary>
    public Task<TeamChannel?> AddTeamMembersAsync(string channelId, IReadOnlyList<string> userIds,
        CancellationToken cancellationToken = default)
    {
        // Both an empty list and one over 200 throw; 200 exactly passes.
        if (userIds.Count is 0 or > MaxTeamMembersPerCall)
        {
            throw new ArgumentException($"Between 1 and {MaxTeamMembersPerCall} members per call.", nameof(userIds));
        }

        return PostForAsync($"team-chat/channels/{Escape(channelId)}/members", new TeamMembersRequest(userIds),
            "channel", TeamChannel.From, cancellationToken);
    }

    /// <summary>
    /// Removes a member from the channel.
    /// </summary>
    public async Task RemoveTeamMemberAsync(string channelId, string userId, CancellationToken cancellationToken = default)
    {
        // Both channel and user ids are escaped into separate path segments.
        using var response = await Http.DeleteAsync(
                $"team-chat/channels/{Escape(channelId)}/members/{Escape(userId)}", cancellationToken)
            .ConfigureAwait(false);
        await ApiResponse.EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by create and rename. Whitespace-only names and names over 100 characters throw;
    /// exactly 100 passes.
    /// </summary>
    private static void CheckChannelName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxTeamChannelNameLength)
        {
            throw new ArgumentException(
                $"A channel name needs 1 to {MaxTeamChannelNameLength} characters.", nameof(name));
        }
    }

    /// <summary>One team chat path with its limit clamped and its optional cursor.</summary>
    private static string TeamPath(string path, string? cursor, int limit)
    {
        // The limit is clamped into 1 to 100. For example, TeamPath("team-chat/channels", null,
        // 500) yields "team-chat/channels?limit=100", and a limit of 0 becomes 1.
        var query = $"limit={Math.Clamp(limit, 1, MaxTeamPageSize).ToString(CultureInfo.InvariantCulture)}";
        // An empty or null cursor is left out, which asks for the first page.
        if (!string.IsNullOrEmpty(cursor))
        {
            query += $"&cursor={Escape(cursor)}";
        }

        return $"{path}?{query}";
    }

    /// <summary>
    /// A team POST whose answer names its result under its own wrapper.
    /// </summary>
    private async Task<T?> PostForAsync<T>(string path, object body, string wrapper, Func<JsonElement?, T?> read,
        CancellationToken cancellationToken) where T : class
    {
        // Serializes the runtime type of the body with BelvoLorJson.Options, posts it, and passes
        // the named wrapper object to read. When the wrapper is missing, read receives null.
        using var content = JsonContent.Create(body, body.GetType(), options: BelvoLorJson.Options);
        using var response = await Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        var answer = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        return read(JsonShapes.Object(answer, wrapper));
    }

    /// <summary>A team PATCH with its result under its own wrapper.</summary>
    private async Task<T?> PatchForAsync<T>(string path, object body, string wrapper, Func<JsonElement?, T?> read,
        CancellationToken cancellationToken) where T : class
    {
        // Identical to PostForAsync except that the request is a PATCH.
        using var content = JsonContent.Create(body, body.GetType(), options: BelvoLorJson.Options);
        using var response = await Http.PatchAsync(path, content, cancellationToken).ConfigureAwait(false);
        var answer = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        return read(JsonShapes.Object(answer, wrapper));
    }

    /// <summary>
    /// Switches the conversation's translation and optionally names the
    /// detected source language; the answer wraps the refreshed conversation.
    /// </summary>
    public async Task<Conversation?> SetConversationTranslationAsync(string conversationId, bool enabled,
        string? detectedSource = null, CancellationToken cancellationToken = default)
    {
        // Null and empty both skip the language check. Any non-empty value must be a language code
        // accepted by MessageTranslations.
        if (detectedSource is { Length: > 0 } && !MessageTranslations.IsLanguageCode(detectedSource))
        {
            throw new ArgumentException("detected_source is \"\" or two lower-case letters.", nameof(detectedSource));
        }

        // Sent as a PATCH; the refreshed conversation is read optionally, so an answer without one
        // gives null.
        using var response = await Http.PatchAsJsonAsync(
            $"conversations/{Escape(conversationId)}/translation",
            new TranslationRequest(enabled, detectedSource), BelvoLorJson.Options, cancellationToken).ConfigureAwait(false);
        var parsed = await ApiResponse.ReadOptionalAsync<ConversationResponse>(response, cancellationToken).ConfigureAwait(false);
        return parsed?.Conversation;
    }

    /// <summary>
    /// Translates the conversation now and answers how many records were
    /// processed.
    /// </summary>
    public async Task<int?> TranslateConversationNowAsync(string conversationId, string target,
        CancellationToken cancellationToken = default)
    {
        // The target is checked before the request and then escaped into the query string.
        if (!MessageTranslations.IsLanguageCode(target))
        {
            throw new ArgumentException("target is two lower-case letters.", nameof(target));
        }

        using var response = await Http.PostAsync(
            $"conversations/{Escape(conversationId)}/translate-now?target={Escape(target)}", null,
            cancellationToken).ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        // A missing or negative processed count becomes null; zero is returned as 0.
        return JsonShapes.Int(body, "processed") is { } processed and >= 0 ? processed : null;
    }

    /// <summary>
    /// The visitors currently live, asked for in <c>mixed</c> mode.
    /// </summary>
    public async Task<LiveVisitors> GetLiveVisitorsAsync(CancellationToken cancellationToken = default) =>
        LiveVisitors.From(await GetAsync<JsonElement>("visitors/live?mode=mixed", cancellationToken).ConfigureAwait(false));

    /// <summary>The cheapest question when the list itself is not needed.</summary>
    public async Task<int?> GetLiveVisitorCountAsync(CancellationToken cancellationToken = default) =>
        JsonShapes.Int(await GetAsync<JsonElement>("visitors/live/count", cancellationToken).ConfigureAwait(false), "count");

    /// <summary>
    /// The recent sessions of one visitor, or none when it has none.
    /// </summary>
    public async Task<IReadOnlyList<VisitorSession>?> GetVisitorActivityAsync(string visitorId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Reads the "sessions" array through LiveVisitors.Array and drops sessions that
            // VisitorSession.From cannot map. A successful answer therefore gives a list, possibly
            // empty, while null means the 404 case below.
            return LiveVisitors.Array(await GetAsync<JsonElement>($"visitors/{Escape(visitorId)}/activity",
                cancellationToken).ConfigureAwait(false), "sessions").Select(VisitorSession.From)
                .OfType<VisitorSession>().ToList();
        }
        catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound
                                      && ex.Code == "ERR_NOT_FOUND")
        {
            // 404 ERR_NOT_FOUND: the visitor has no recent session at all.
            return null;
        }
    }

    /// <summary>
    /// Starts a conversation with the visitor and answers its id.
    /// </summary>
    public async Task<string?> StartConversationAsync(string visitorId, string message, string? widgetId,
        CancellationToken cancellationToken = default)
    {
        // A blank first message is rejected before the length check.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("A message is required.", nameof(message));
        }

        if (message.Length > MaxMessageLength)
        {
            throw new ArgumentException($"Messages are limited to {MaxMessageLength} characters.", nameof(message));
        }

        // Built as a JsonObject so widget_id is left out entirely when no widget is given, rather
        // than sent as null.
        var request = new JsonObject { ["message"] = message };
        if (!string.IsNullOrEmpty(widgetId))
        {
            request["widget_id"] = widgetId;
        }

        // Posted without BelvoLorJson.Options; the JsonObject already carries its wire names.
        using var response = await Http.PostAsJsonAsync(
            $"visitors/{Escape(visitorId)}/start-conversation", request, cancellationToken).ConfigureAwait(false);
        var body = await ApiResponse.ReadAsync<JsonElement>(response, cancellationToken).ConfigureAwait(false);
        // Returns the id from the "conversation" wrapper, or null when the answer lacks it.
        return JsonShapes.Text(JsonShapes.Object(body, "conversation"), "id");
    }
}
