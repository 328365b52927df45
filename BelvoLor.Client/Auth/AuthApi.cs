/*
 * Wraps the HTTP endpoints used for signing in and holding a session: email lookup, email code,
 * password and second-factor login, token refresh and tenant switching. It also holds a delegating
 * handler that attaches bearer tokens to other requests. Each AuthApi call except the tenant
 * switch goes through GetAsync or PostAsync, which send JSON with BelvoLorJson.Options on the
 * named client and hand the reply to ApiResponse.ReadAsync for decoding. AuthenticatedHandler asks
 * AuthSession for a token before each request. On a 401 outside the auth/ paths it either ends the
 * session or renews once and re-sends the same request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoLor.Client.Http;

namespace BelvoLor.Client.Auth;

internal sealed class AuthApi
{
    /// <summary>
    /// Name of the factory-registered client that every call here resolves through Http; the
    /// relative paths below depend on that client having a base address.
    /// </summary>
    public const string HttpClientName = "BelvoLor.Auth";
    private readonly IHttpClientFactory httpClientFactory;

    public AuthApi(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Calls CreateClient on each access, so each request gets its client from the factory instead
    /// of from a stored field.
    /// </summary>
    private HttpClient Http => httpClientFactory.CreateClient(HttpClientName);

    public Task<PublicConfig> GetPublicConfigAsync(CancellationToken cancellationToken)
        => GetAsync<PublicConfig>("public/config", cancellationToken);

    public Task<LoginCheckResult> LoginCheckAsync(
        string email,
        CancellationToken cancellationToken)
        => PostAsync<LoginCheckRequest, LoginCheckResult>(
            "auth/login-check",
            new LoginCheckRequest(email),
            cancellationToken);

    public Task<EmailStartResult> EmailStartAsync(
        string email,
        string language,
        CancellationToken cancellationToken)
        => PostAsync<EmailStartRequest, EmailStartResult>(
            "auth/email-start",
            new EmailStartRequest(email, language),
            cancellationToken);

    public Task<LoginResponse> EmailVerifyAsync(
        string email,
        string code,
        CancellationToken cancellationToken)
        => PostAsync<EmailVerifyRequest, LoginResponse>(
            "auth/email-verify",
            new EmailVerifyRequest(email, code),
            cancellationToken);

    public Task<LoginResponse> LoginAsync(
        string email,
        string password,
        string deviceFingerprint,
        CancellationToken cancellationToken)
        => PostAsync<PasswordLoginRequest, LoginResponse>(
            "auth/login",
            new PasswordLoginRequest(email, password, deviceFingerprint),
            cancellationToken);

    public Task<LoginResponse> TwoFactorVerifyAsync(
        string pendingToken,
        string code,
        string deviceFingerprint,
        bool trustDevice,
        CancellationToken cancellationToken)
        => PostAsync<TwoFactorVerifyRequest, LoginResponse>(
            "auth/2fa-verify",
            new TwoFactorVerifyRequest(pendingToken, code, deviceFingerprint, trustDevice),
            cancellationToken);

    /// <summary>
    /// Unwraps the tokens from the refresh reply; a reply that decodes but has null Tokens becomes
    /// an InvalidOperationException instead of a null result.
    /// </summary>
    public async Task<TokenPair> RefreshAsync(
        string refreshToken,
        CancellationToken cancellationToken)
    {
        var response = await PostAsync<RefreshRequest, RefreshResponse>(
            "auth/refresh",
            new RefreshRequest(refreshToken),
            cancellationToken).ConfigureAwait(false);
        return response.Tokens ?? throw new InvalidOperationException(
            "The refresh response contained no tokens.");
    }

    public async Task<TenantSwitchResponse> SwitchTenantAsync(
        string accessToken,
        string tenantId,
        CancellationToken cancellationToken)
    {
        // Built by hand instead of through PostAsync because it must carry a bearer header made
        // from the caller-supplied access token.
        using var request = new HttpRequestMessage(HttpMethod.Post, "tenant/switch")
        {
            Content = JsonContent.Create(
                new TenantSwitchRequest(tenantId),
                options: BelvoLorJson.Options)
        };
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var result = await ApiResponse.ReadAsync<TenantSwitchResponse>(response, cancellationToken)
            .ConfigureAwait(false);
        // Returns the whole response, not just its tokens, and throws when Tokens is null.
        return result.Tokens is not null
            ? result
            : throw new InvalidOperationException("The tenant switch response contained no tokens.");
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await ApiResponse.ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsJsonAsync(
            path,
            body,
            BelvoLorJson.Options,
            cancellationToken).ConfigureAwait(false);
        return await ApiResponse.ReadAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }
}

internal sealed class AuthenticatedHandler : DelegatingHandler
{
    private readonly AuthSession session;
    private readonly BelvoLorClientOptions options;

    public AuthenticatedHandler(AuthSession session, BelvoLorClientOptions options)
    {
        this.session = session;
        this.options = options;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (request.Content is not null)
        {
            // Buffer the payload once; a silent token renewal may re-send it.
            await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        }

        var accessToken = await session.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        request.Headers.Authorization = new("Bearer", accessToken);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // One silent renewal keeps a long-lived app session alive after the individual token expires.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || IsAuthEndpoint(request.RequestUri))
        {
            // Non-401 replies, and 401s from auth/ paths, pass through untouched, so a failing
            // auth/ call never starts a renewal.
            return response;
        }

        // Reads the error body to get its code; a revoked session is ended and its response
        // returned without renewal, while every other 401 gets one retry.
        var error = await ApiResponse.CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        if (error.Code == "ERR_AUTH_SESSION_REVOKED")
        {
            session.EndSession(SignOutReason.SessionRevoked);
            return response;
        }

        // Disposes the first 401 before renewing and passes the session the token that just
        // failed. If the retried request fails again, its response is returned as is with no
        // further renewal.
        response.Dispose();
        accessToken = await session.RenewAfterUnauthorizedAsync(accessToken, cancellationToken)
            .ConfigureAwait(false);
        request.Headers.Authorization = new("Bearer", accessToken);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches paths under the API base path plus auth/, ignoring case; with a base path of /api/,
    /// a request to /api/auth/refresh counts, but /api/tenant/switch does not.
    /// </summary>
    private bool IsAuthEndpoint(Uri? uri)
        => uri is not null
           && uri.AbsolutePath.StartsWith(
               options.ApiBaseUrl.AbsolutePath + "auth/",
               StringComparison.OrdinalIgnoreCase);
}
