using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using BelvoLor.Client.Auth;

namespace BelvoLor.Client.Api;

public static class ReactionKeys
{
    public const string ThumbsUp = "thumbsup";
    public const string Heart = "heart";
    public const string Laugh = "laugh";
    public const string Wow = "wow";
    public const string Sad = "sad";
    public const string Clap = "clap";

    public static readonly IReadOnlyList<string> All =
        [ThumbsUp, Heart, Laugh, Wow, Sad, Clap];

    public static bool IsKnown(string key) => key is not null && All.Contains(key);

    /// <summary>
    /// Returns null for any key not in All.
    /// </summary>
    public static string? Character(string key) => key switch
    {
        ThumbsUp => "👍",
        Heart => "❤️",
        Laugh => "😂",
        Wow => "😮",
        Sad => "😢",
        Clap => "👏",
        _ => null
    };

    /// <summary>
    /// Keys outside All sort after every known key, at index All.Count (6); e.g. Heart gives 1,
    /// "smile" gives 6, so unknown reactions keep a stable place at the end.
    /// </summary>
    public static int Order(string key) =>
        All.ToList().IndexOf(key) is var index && index >= 0 ? index : All.Count;
}

public static class MessageTranslations
{
    /// <summary>
    /// Accepts exactly two lowercase ASCII letters, so "EN", "eng" and null are rejected.
    /// </summary>
    public static bool IsLanguageCode(string? value) =>
        value?.Length == 2 && value.All(character => character is >= 'a' and <= 'z');

    public static string? Translation(JsonElement? metadata, string language)
    {
        var translations = JsonShapes.Object(metadata, "translations");
        var text = JsonShapes.Text(translations, language);
        // An empty translation string is treated the same as no translation and returns null.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    public static bool Failed(JsonElement? metadata, string language) =>
        JsonShapes.Object(metadata, "translation_errors")?.TryGetProperty(language, out _) == true;

    /// <summary>
    /// True only when some language other than the given one has an error entry; an error for the
    /// requested language alone gives false.
    /// </summary>
    public static bool FailedOtherThan(JsonElement? metadata, string language) =>
        JsonShapes.Object(metadata, "translation_errors") is { } errors
            && errors.EnumerateObject().Any(error => error.Name != language);

    public static string? SourceLanguage(JsonElement? metadata) =>
        JsonShapes.Text(metadata, "language_code");
}

/// <summary>
/// Wires the client into a service collection, as a program builds it: the four named HttpClients
/// over the primary handler the caller hands in (the network, or an in-process server), the bearer
/// handler on the two Api clients, and the session over the caller's token store. Resolve
/// <see cref="AuthSession"/>, <see cref="BelvoLorApi"/> and <see cref="FileTransferClient"/> from it.
/// </summary>
public static class BelvoLorClientRegistration
{
    /// <summary>A dictation of up to two minutes must be transcribed within one request.</summary>
    private static readonly TimeSpan LongTimeout = TimeSpan.FromMinutes(5);

    public static IServiceCollection AddBelvoLorClient(this IServiceCollection services,
        BelvoLorClientOptions options, ITokenStore tokenStore, Func<HttpMessageHandler> primaryHandler,
        TimeProvider? time = null)
    {
        services.AddSingleton(options);
        services.AddSingleton(tokenStore);
        services.AddSingleton(time ?? TimeProvider.System);
        services.AddSingleton(sp => new AuthApi(sp.GetRequiredService<IHttpClientFactory>()));
        services.AddSingleton(sp => new AuthSession(sp.GetRequiredService<AuthApi>(), tokenStore,
            sp.GetRequiredService<TimeProvider>(), options));
        services.AddSingleton<BelvoLorApi>();
        services.AddSingleton<FileTransferClient>();

        // The handler chains live as long as the program: a primary handler may be one shared
        // instance, which a rotated chain must not dispose.
        void Add(string name, Action<HttpClient> configure, bool authenticated)
        {
            var builder = services.AddHttpClient(name, configure)
                .ConfigurePrimaryHttpMessageHandler(primaryHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
            if (authenticated)
            {
                builder.AddHttpMessageHandler(sp => new AuthenticatedHandler(sp.GetRequiredService<AuthSession>(), options));
            }
        }

        Add(AuthApi.HttpClientName, client => client.BaseAddress = options.ApiBaseUrl, authenticated: false);
        Add(BelvoLorApi.HttpClientName, client => client.BaseAddress = options.ApiBaseUrl, authenticated: true);
        Add(BelvoLorApi.LongHttpClientName, client =>
        {
            client.BaseAddress = options.ApiBaseUrl;
            client.Timeout = LongTimeout;
        }, authenticated: true);
        // Transfers police stalls themselves; a whole-transfer ceiling would cut off a slow link.
        Add(FileTransferClient.HttpClientName, client => client.Timeout = Timeout.InfiniteTimeSpan, authenticated: false);
        return services;
    }
}
