/*
 * Answers HTTP calls in process from state held in memory, acting as the message handler behind
 * the client's HttpClient. SendAsync reads the request body first and sends transfer URLs to
 * Transfer. Other API paths become a Call, which is authenticated unless it is an auth or public
 * route and is then dispatched by the Route switch. A JSON answer is returned with 200, or 204
 * when the answer is null. Any DemoError thrown along the way becomes the client's error envelope.
 * Realtime sockets register as transports under the same lock, and Publish writes each event frame
 * to all of them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Der prozessinterne Demo-Server: beantwortet jede Route, die der Client sendet, aus DemoData und
/// Zustand im Speicher, und verteilt seine Echtzeitereignisse an die verbundenen Transporte.
/// </summary>
/// <remarks>
/// One instance serves all named clients. Every request and every simulated step runs under one
/// lock, so the realtime fan-out and the traffic timer may call in from other threads.
/// </remarks>
public sealed partial class DemoApiHandler : HttpMessageHandler
{
    /// <summary>The API base the program points the client at; routes are paths below it.</summary>
    public static readonly Uri ApiBaseUrl = new("https://demo.invalid/api/v1/");

    /// <summary>Upload and download URLs live beside the API; the token in the path is the credential.</summary>
    private static readonly Uri TransferBaseUrl = new("https://demo.invalid/transfer/");

    /// <summary>
    /// The single lock guarding every collection and counter of the handler; Publish iterates
    /// _transports and so relies on being called while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// A set, so registering the same transport twice keeps one entry and it receives each frame
    /// once.
    /// </summary>
    private readonly HashSet<DemoRealtimeTransport> _transports = [];
    /// <summary>
    /// Counts per event name; names that were never recorded are absent and read as zero.
    /// </summary>
    private readonly Dictionary<string, int> _clientEvents = [];
    /// <summary>
    /// Filled at field initialisation, before the constructor body runs.
    /// </summary>
    private readonly List<DemoAccount> _accounts = DemoData.CreateAccounts();
    private readonly List<DemoConversation> _conversations;

    public DemoApiHandler(TimeProvider time)
    {
        Time = time;
        // Conversation data is laid out relative to the clock at construction, so its timestamps
        // read as recent whatever the TimeProvider says.
        _conversations = DemoData.CreateConversations(time.GetUtcNow());
        // Runs after _conversations is assigned and gets its own reading of the clock.
        Seed(time.GetUtcNow());
    }

    /// <summary>The server's clock: token expiry, timestamps, the auth deadline and the traffic timer.</summary>
    public TimeProvider Time { get; }

    /// <summary>
    /// Reads the clock on every access, so two uses within one handler may differ slightly.
    /// </summary>
    private DateTimeOffset Now => Time.GetUtcNow();

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        try
        {
            // The body is read before the lock is taken; a multipart form is read part by part.
            var parts = new Dictionary<string, byte[]>();
            // Stays empty for multipart requests, so those calls get a null Body and only Parts.
            byte[] bytes = [];
            if (request.Content is MultipartFormDataContent form)
            {
                foreach (var part in form)
                {
                    // Keys are the form field names without their quotes; a later part with the
                    // same name overwrites an earlier one.
                    parts[part.Headers.ContentDisposition?.Name?.Trim('"') ?? string.Empty] =
                        await part.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else if (request.Content is not null)
            {
                // The body is buffered here, outside the lock, so an awaited read never holds
                // _gate.
                bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            }

            // Transfer URLs bypass both Authenticate and Route; only the path below the transfer
            // base and the raw bytes reach Transfer.
            if (TransferBaseUrl.IsBaseOf(uri))
            {
                lock (_gate)
                {
                    // For example, a path of /transfer/abc minus the 10 characters of /transfer/
                    // leaves abc.
                    return Transfer(request.Method, uri.AbsolutePath[TransferBaseUrl.AbsolutePath.Length..], bytes);
                }
            }

            // Anything outside both bases, including another host, ends as a 404 envelope via the
            // catch below.
            if (!ApiBaseUrl.IsBaseOf(uri))
            {
                throw NotFound();
            }

            // For example, /api/v1/conversations/42/assign?page=2&q becomes Path [conversations,
            // 42, assign] and Query {page: 2, q: empty}; a trailing slash leaves an empty last
            // segment that no route arm matches.
            var call = new Call
            {
                Method = request.Method.Method,
                Path = [.. uri.AbsolutePath[ApiBaseUrl.AbsolutePath.Length..].Split('/').Select(Uri.UnescapeDataString)],
                Query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => Uri.UnescapeDataString(pair[0]),
                        pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty),
                Body = bytes.Length > 0 ? ParseBody(bytes) : null,
                Parts = parts,
            };

            JsonNode? answer;
            lock (_gate)
            {
                // Sign-in and public routes are open; every other route needs a valid access token.
                if (call.Path is not (["auth", ..] or ["public", ..]))
                {
                    // Until this step fills Account and Membership, c.UserId and c.TenantId cannot
                    // be read, so handlers for auth and public arms must not use them.
                    Authenticate(call, request.Headers.Authorization);
                }

                // Handlers run under the lock and may mutate state and call Publish directly.
                answer = Route(call);
            }

            // A handler that returns null produces a 204 with no body.
            return Json(HttpStatusCode.OK, answer);
        }
        catch (DemoError error)
        {
            // Only DemoError is turned into a response; any other exception reaches the HttpClient
            // caller.
            return error.ToResponse();
        }
    }

    /// <summary>Every route of the API; the arms name the handlers in the area files.</summary>
    private JsonNode? Route(Call c) => (c.Method, c.Path) switch
    {
        ("GET", ["public", "config"]) => PublicConfig(),
        ("POST", ["auth", "login-check"]) => LoginCheck(c),
        ("POST", ["auth", "email-start"]) => EmailStart(c),
        ("POST", ["auth", "email-verify"]) => EmailVerify(c),
        ("POST", ["auth", "login"]) => PasswordLogin(c),
        ("POST", ["auth", "2fa-verify"]) => TwoFactorVerify(c),
        ("POST", ["auth", "refresh"]) => Refresh(c),
        ("POST", ["tenant", "switch"]) => SwitchTenant(c),
        ("GET", ["tenant", "switch"]) => Tenants(c),
        ("GET", ["profile"]) => new JsonObject { ["user"] = UserJson(c.Account) },
        ("GET", ["profile", "availability"]) => new JsonObject { ["status"] = Availability(c.UserId) },
        ("PUT", ["profile", "availability"]) => SetAvailability(c),

        ("GET", ["conversations"]) => Conversations(c),
        ("GET", ["conversations", "count"]) => ConversationCounts(c),
        ("GET", ["conversations", var id]) => new JsonObject { ["conversation"] = ConversationJson(Conversation(c, id)) },
        ("PUT", ["conversations", var id]) => UpdateConversation(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "assign"]) => Assign(c, Conversation(c, id), c.Required("user_id")),
        ("POST", ["conversations", var id, "takeover"]) => TakeOver(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "resume-ai"]) => ResumeAi(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "close"]) => Close(Conversation(c, id)),
        ("POST", ["conversations", var id, "reopen"]) => Reopen(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "transfer"]) => Transfer(c, Conversation(c, id)),
        ("PATCH", ["conversations", var id, "translation"]) => SetTranslation(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "translate-now"]) => TranslateNow(c, Conversation(c, id)),
        ("POST", ["conversations", var id, "dictate"]) => Dictate(c, Conversation(c, id)),
        ("GET", ["messages", var id]) => History(c, Conversation(c, id)),
        ("POST", ["messages"]) => SendMessage(c),
        ("POST", ["messages", var id, "read"]) => MarkRead(Conversation(c, id)),
        ("POST", ["reactions", var id]) => ToggleReaction(c, id),
        ("POST", ["notes"]) => AddNote(c),
        ("GET", ["notes", var id]) => Notes(Conversation(c, id)),
        ("DELETE", ["notes", var id]) => DeleteNote(c, id),
        ("POST", ["files", "upload"]) => StartUpload(c),
        ("POST", ["files", "confirm"]) => ConfirmUpload(c),
        ("GET", ["files", var id, "download"]) => new JsonObject { ["download_url"] = DownloadUrl(File(c, id)) },

        ("GET", ["ai", "copilot", "status"]) => new JsonObject { ["available"] = true },
        ("POST", ["ai", "copilot", "conversations", var id, "suggest"]) => Suggest(Conversation(c, id)),
        ("POST", ["ai", "copilot", "conversations", var id, "summarize"]) => Summarize(Conversation(c, id)),
        ("POST", ["ai", "copilot", "conversations", var id, "sentiment"]) => Sentiment(Conversation(c, id)),
        ("POST", ["ai", "copilot", "improve"]) => Improve(c),
        ("POST", ["ai", "copilot", "suggestions", var id, "feedback"]) => CopilotFeedback(c, id),

        ("GET", ["notifications"]) => Notifications(c),
        ("GET", ["notifications", "unread-count"]) => new JsonObject { ["count"] = MyNotifications(c).Count(n => !Flag(n, "is_read")) },
        ("POST", ["notifications", "read-all"]) => ReadNotifications(MyNotifications(c)),
        ("POST", ["notifications", var id, "read"]) => ReadNotifications([Find(MyNotifications(c), id)]),
        ("GET", ["me", "notification-preferences"]) => PreferencesJson(c.UserId),
        ("PUT", ["me", "notification-preferences"]) => SavePreferences(c),
        ("GET", ["canned-responses"]) => new JsonObject { ["canned_responses"] = Clones(InTenant(_canned, c)) },
        ("GET", ["team", "members"]) => new JsonObject { ["members"] = new JsonArray([.. Members(c.TenantId).Select(MemberJson)]) },
        ("GET", ["departments"]) => new JsonObject { ["departments"] = Clones(InTenant(_departments, c)) },

        ("GET", ["tickets"]) => Tickets(c),
        ("GET", ["tickets", "count"]) => TicketCounts(c),
        ("GET", ["tickets", var id]) => new JsonObject { ["ticket"] = Ticket(c, id).DeepClone() },
        ("GET", ["tickets", var id, "comments"]) => TicketComments(Ticket(c, id)),
        ("POST", ["tickets", var id, "comments"]) => AddTicketComment(c, Ticket(c, id)),
        ("POST", ["tickets", var id, "resolve"]) => ResolveTicket(c, Ticket(c, id)),

        ("GET", ["search"]) => SearchKnowledge(c),
        ("GET", ["knowledge-base", "articles", var id]) => new JsonObject { ["article"] = Find(InTenant(_articles, c), id).DeepClone() },
        ("GET", ["knowledge-base", "snippets"]) => Snippets(c),
        ("GET", ["knowledge-base", "snippets", var id]) => new JsonObject { ["snippet"] = Find(InTenant(_snippets, c), id).DeepClone() },

        ("GET", ["contacts"]) => Contacts(c),
        ("POST", ["contacts"]) => CreateContact(c),
        ("GET", ["contacts", "by-visitor", var id]) => new JsonObject { ["contact"] = Find(LiveContacts(c).Where(k => Text(k, "visitor_id") == id), null).DeepClone() },
        ("GET", ["contacts", var id]) => new JsonObject { ["contact"] = Find(LiveContacts(c), id).DeepClone() },
        ("PUT", ["contacts", var id]) => UpdateContact(c, Find(LiveContacts(c), id)),
        ("DELETE", ["contacts", var id]) => DeleteContact(Find(LiveContacts(c), id)),
        ("POST", ["contacts", var id, "restore"]) => RestoreContact(Find(InTenant(_contacts, c), id)),

        ("GET", ["visitors", "live"]) => LiveVisitors(c),
        ("GET", ["visitors", "live", "count"]) => new JsonObject { ["count"] = Online(c).Count() },
        ("GET", ["visitors", var id, "activity"]) => VisitorActivity(Visitor(c, id)),
        ("POST", ["visitors", var id, "start-conversation"]) => StartConversation(c, Visitor(c, id)),

        ("GET", ["team-chat", "channels"]) => Channels(c),
        ("POST", ["team-chat", "channels"]) => CreateChannel(c),
        ("GET", ["team-chat", "channels", var id]) => new JsonObject { ["channel"] = ChannelJson(Channel(c, id), c.UserId) },
        ("PATCH", ["team-chat", "channels", var id]) => UpdateChannel(c, Channel(c, id)),
        ("GET", ["team-chat", "channels", var id, "messages"]) => TeamMessages(c, Channel(c, id)),
        ("POST", ["team-chat", "channels", var id, "messages"]) => SendTeamMessage(c, Channel(c, id)),
        ("POST", ["team-chat", "channels", var id, "read"]) => MarkChannelRead(c, Channel(c, id)),
        ("PATCH", ["team-chat", "channels", var id, "membership"]) => MuteChannel(c, Channel(c, id)),
        ("POST", ["team-chat", "channels", var id, "members"]) => AddChannelMembers(c, Channel(c, id)),
        ("DELETE", ["team-chat", "channels", var id, "members", var user]) => RemoveChannelMember(c, Channel(c, id), user),
        ("PATCH", ["team-chat", "messages", var id]) => EditTeamMessage(c, id),
        ("DELETE", ["team-chat", "messages", var id]) => DeleteTeamMessage(c, id),
        ("GET", ["team-chat", "files", var id]) => new JsonObject { ["file"] = TeamFileJson(File(c, id)) },
        ("GET", ["team-chat", "unread"]) => new JsonObject { ["unread_count"] = MyChannels(c).Where(ch => !ch.Members[c.UserId].IsMuted).Sum(ch => Unread(ch, c.UserId)) },
        ("POST", ["team-chat", "direct"]) => OpenDirect(c),
        _ => throw NotFound(),
    };

    // --- Realtime ----------------------------------------------------------

    internal void Register(DemoRealtimeTransport transport)
    {
        // Taken so that Publish, which enumerates _transports, never sees the set change during
        // its loop.
        lock (_gate)
        {
            _transports.Add(transport);
        }
    }

    internal void Unregister(DemoRealtimeTransport transport)
    {
        lock (_gate)
        {
            // Removing an unregistered transport is a no-op.
            _transports.Remove(transport);
        }
    }

    /// <summary>The identity a socket's auth frame names, or null for a token the API would refuse.</summary>
    internal (string UserId, string TenantId)? ValidateRealtimeToken(string token)
    {
        lock (_gate)
        {
            // Both checks must pass: the token must decode to an identity and the user must still
            // hold a membership in that tenant, so a token for a revoked membership is refused
            // here too.
            return ValidateAccessToken(token) is { } identity && Membership(identity.UserId, identity.TenantId) is not null
                ? identity
                : null;
        }
    }

    internal bool IsTeamMember(string channelId, string tenantId, string userId)
    {
        lock (_gate)
        {
            // Channel id, tenant and membership must all match; a channel id from another tenant
            // yields false.
            return _channels.Any(ch => ch.Id == channelId && ch.TenantId == tenantId && ch.Members.ContainsKey(userId));
        }
    }

    /// <summary>Counts the frames clients send after auth, by event name.</summary>
    internal void RecordClientEvent(string eventName)
    {
        lock (_gate)
        {
            // The first frame of a name stores 1, since GetValueOrDefault yields 0 for a missing
            // key.
            _clientEvents[eventName] = _clientEvents.GetValueOrDefault(eventName) + 1;
        }
    }

    /// <summary>How many frames of that name clients have sent after auth.</summary>
    internal int ClientEventCount(string eventName)
    {
        lock (_gate)
        {
            return _clientEvents.GetValueOrDefault(eventName);
        }
    }

    /// <summary>
    /// Sends one event to the sockets of the tenant: to all of them when room is null, otherwise
    /// to those that joined the room. Called under the lock.
    /// </summary>
    private void Publish(string tenantId, string eventName, JsonNode data, string? room = null)
    {
        // For example, a handoff becomes {"event":"ai.handoff","data":{"conversation_id":...}}.
        var envelope = new JsonObject { ["event"] = eventName, ["data"] = data };
        if (room is not null)
        {
            // Room-scoped frames carry their room in the envelope as well as passing it to
            // Deliver.
            envelope["room"] = room;
        }

        // Serialised once and newline-terminated, so every transport receives the same string.
        var frame = envelope.ToJsonString() + "\n";
        foreach (var transport in _transports)
        {
            // Filtering by tenant and room is left to each transport; this loop offers the frame
            // to all of them.
            transport.Deliver(frame, tenantId, room);
        }
    }

    /// <summary>
    /// For example, tenant t1 and user u2 give the room tenant:t1:user:u2.
    /// </summary>
    private static string UserRoom(string tenantId, string userId) => $"tenant:{tenantId}:user:{userId}";

    // --- Requests, answers and errors ----------------------------------------

    /// <summary>One API request: its route, query and JSON body, and once authenticated its caller.</summary>
    private sealed class Call
    {
        public required string Method { get; init; }
        public required string[] Path { get; init; }
        public required Dictionary<string, string> Query { get; init; }
        public JsonObject? Body { get; init; }
        public required Dictionary<string, byte[]> Parts { get; init; }
        /// <summary>
        /// Both stay null until authentication fills them, so UserId and TenantId throw on an
        /// unauthenticated call.
        /// </summary>
        public DemoAccount Account { get; set; } = null!;
        public DemoMembership Membership { get; set; } = null!;

        public string UserId => Account.Id;
        public string TenantId => Membership.TenantId;

        /// <summary>
        /// Only string-valued fields count; a JSON number or boolean under the name reads as null.
        /// </summary>
        public string? Text(string name) => DemoApiHandler.Text(Body, name);

        /// <summary>A body field that must hold text; blank counts as missing.</summary>
        public string Required(string name) =>
            Text(name) is { } value && !string.IsNullOrWhiteSpace(value)
                ? value
                : throw Invalid($"{name} is required.", name);

        /// <summary>
        /// A missing query argument gives null; one written without an equals sign gives an empty
        /// string.
        /// </summary>
        public string? Arg(string name) => Query.GetValueOrDefault(name);

        /// <summary>The page and page size of the query, the size clamped to 1..max.</summary>
        public (int Page, int Size) Paging(int defaultSize, int max = 100) =>
            (Math.Max(1, int.TryParse(Arg("page"), out var page) ? page : 1),
             Math.Clamp(int.TryParse(Arg("page_size"), out var size) ? size : defaultSize, 1, max));
    }

    /// <summary>An error answer in the envelope the client reads: {"error":{code, message, details}}.</summary>
    private sealed class DemoError(
        HttpStatusCode status,
        string code,
        string message,
        Dictionary<string, string>? details = null,
        TimeSpan? retryAfter = null) : Exception(message)
    {
        public HttpResponseMessage ToResponse()
        {
            // Message is the exception message passed to the constructor.
            var error = new JsonObject { ["code"] = code, ["message"] = Message };
            if (details is not null)
            {
                // Each detail becomes a JSON string; for example, Invalid("x", "user_id") yields
                // details {"field":"user_id"}.
                error["details"] = new JsonObject(details.Select(d => KeyValuePair.Create(d.Key, (JsonNode?)d.Value)));
            }

            // Json always attaches a body for non-OK statuses, so error responses are never 204.
            var response = Json(status, new JsonObject { ["error"] = error });
            if (retryAfter is { } wait)
            {
                // Sent as a delta in seconds, for example 30 for a TimeSpan of thirty seconds.
                response.Headers.RetryAfter = new RetryConditionHeaderValue(wait);
            }

            return response;
        }
    }

    private static DemoError NotFound() => new(HttpStatusCode.NotFound, "ERR_NOT_FOUND", "Not found.");

    /// <summary>
    /// The field name, when given, lets the client point at the offending input through
    /// details.field.
    /// </summary>
    private static DemoError Invalid(string message, string? field = null) =>
        new(HttpStatusCode.BadRequest, "ERR_VALIDATION_ERROR", message,
            field is null ? null : new Dictionary<string, string> { ["field"] = field });

    /// <summary>
    /// For refusals whose status and code vary, such as authentication failures, which have no
    /// fixed helper.
    /// </summary>
    private static DemoError Refused(HttpStatusCode status, string code, string message) => new(status, code, message);

    /// <summary>A null answer is a 204 without a body.</summary>
    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode? body) =>
        body is null && status == HttpStatusCode.OK
            ? new HttpResponseMessage(HttpStatusCode.NoContent)
            : new HttpResponseMessage(status)
            {
                Content = new StringContent(body!.ToJsonString(), Encoding.UTF8, "application/json"),
            };

    /// <summary>
    /// Valid JSON that is not an object, such as an array, a number or a literal null, still gives
    /// a 400.
    /// </summary>
    private static JsonObject ParseBody(byte[] bytes)
    {
        try
        {
            return JsonNode.Parse(bytes) as JsonObject ?? throw Invalid("The body must be a JSON object.");
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as 400 instead of escaping as JsonException, which the
            // catch in SendAsync would not handle.
            throw Invalid("The body is not valid JSON.");
        }
    }

    // --- Small JSON helpers shared by the areas ------------------------------

    private static string? Text(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// True only for a JSON boolean true; a missing field, the string "true" or false all give
    /// false.
    /// </summary>
    private static bool Flag(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue value && value.TryGetValue(out bool flag) && flag;

    /// <summary>
    /// Assumes the node has a string id; callers pass only stored items that carry one.
    /// </summary>
    private static string Id(JsonNode? node) => Text(node, "id")!;

    /// <summary>
    /// Null when the field is absent or its value does not convert to a DateTimeOffset.
    /// </summary>
    private static DateTimeOffset? Date(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue value && value.TryGetValue(out DateTimeOffset date) ? date : null;

    /// <summary>
    /// Stored nodes already have a parent, and System.Text.Json does not allow adding them to a new
    /// array, so each item is deep-cloned; the clone also keeps response serialisation apart from
    /// later edits to the stored item.
    /// </summary>
    private static JsonArray Clones(IEnumerable<JsonObject> items) => new([.. items.Select(item => item.DeepClone())]);

    /// <summary>The item with the id (any when id is null), or 404.</summary>
    private static JsonObject Find(IEnumerable<JsonObject> items, string? id) =>
        items.FirstOrDefault(item => id is null || Id(item) == id) ?? throw NotFound();

    /// <summary>
    /// Items without a string tenant_id never match, so they are hidden from every tenant.
    /// </summary>
    private static IEnumerable<JsonObject> InTenant(IEnumerable<JsonObject> items, Call c) =>
        items.Where(item => Text(item, "tenant_id") == c.TenantId);

    /// <summary>
    /// For example, page 3 with size 20 skips 40 items and takes up to 20; a page past the end
    /// gives an empty array.
    /// </summary>
    private static JsonArray Page(IEnumerable<JsonNode> items, (int Page, int Size) paging) =>
        new([.. items.Skip((paging.Page - 1) * paging.Size).Take(paging.Size).Select(item => item.DeepClone())]);

    /// <summary>
    /// A random GUID in its default hyphenated form, used for every generated id.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString();
}
