using BelvoLor.Client.Demo;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// Which server the app talks to, decided once at start from the environment. Without
/// <c>BELVOLOR_API_URL</c> the app runs in demo mode against the in-process demo server. With it
/// (e.g. <c>https://host/api/v1/</c>) the app talks to that server: the REST base is the variable
/// itself (a missing trailing slash is added), the realtime endpoint is <c>wss://</c> (or
/// <c>ws://</c> for a plain http server) on the same host and port with the path <c>/ws</c>, and the
/// web app is the host's root.
/// </summary>
public sealed class AppConfiguration
{
    public const string ApiUrlVariable = "BELVOLOR_API_URL";

    public AppConfiguration(string? apiUrl)
    {
        IsDemo = !Uri.TryCreate(apiUrl?.Trim(), UriKind.Absolute, out var api)
                 || api.Scheme != Uri.UriSchemeHttps && api.Scheme != Uri.UriSchemeHttp;
        ApiBaseUrl = IsDemo ? DemoApiHandler.ApiBaseUrl
            : api!.AbsolutePath.EndsWith('/') ? api : new Uri(api.AbsoluteUri + "/");
        WebSocketUrl = new UriBuilder(ApiBaseUrl)
        {
            Scheme = ApiBaseUrl.Scheme == Uri.UriSchemeHttp ? "ws" : "wss",
            Path = "/ws",
            Query = string.Empty,
        }.Uri;
    }

    /// <summary>The configuration this run was started with.</summary>
    public static AppConfiguration Current { get; } = new(Environment.GetEnvironmentVariable(ApiUrlVariable));

    /// <summary>The web app, where the account itself is managed (deletion, plan, billing).</summary>
    public static Uri WebAppUrl => new(Current.ApiBaseUrl, "/");

    public bool IsDemo { get; }

    public Uri ApiBaseUrl { get; }

    public Uri WebSocketUrl { get; }
}
