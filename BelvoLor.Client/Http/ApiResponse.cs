using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoLor.Client.Http;

/// <summary>
/// The wire settings: snake_case member names, and null members left out when writing, so a
/// request carries only the fields it sets.
/// </summary>
internal static class BelvoLorJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Reads REST answers. A non-2xx answer becomes an <see cref="ApiException"/> from the one error
/// envelope the server sends: <c>{"error":{"code","message","details":{…}}}</c>, plus an optional
/// <c>Retry-After</c> header.
/// </summary>
internal static class ApiResponse
{
    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(BelvoLorJson.Options, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("The response body was empty.");
    }

    /// <summary>An empty body is no error here: it reads as null.</summary>
    public static async Task<T?> ReadOptionalAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        where T : class
    {
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, BelvoLorJson.Options);
    }

    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The body is buffered before it is read, so the response stays readable for a caller that
    /// hands it on.
    /// </summary>
    public static async Task<ApiException> CreateExceptionAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonElement? error = null;
        try
        {
            if (text.Length > 0 && JsonSerializer.Deserialize<JsonElement>(text) is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("error", out var envelope) && envelope.ValueKind == JsonValueKind.Object)
            {
                error = envelope;
            }
        }
        catch (JsonException)
        {
            // A body that is no JSON (a proxy's error page) falls back to the status alone.
        }

        var details = new Dictionary<string, string>();
        if (error?.TryGetProperty("details", out var fields) == true && fields.ValueKind == JsonValueKind.Object)
        {
            foreach (var field in fields.EnumerateObject())
            {
                details[field.Name] = field.Value.ValueKind == JsonValueKind.String
                    ? field.Value.GetString()!
                    : field.Value.GetRawText();
            }
        }

        var status = response.StatusCode;
        return new ApiException(
            status,
            Field(error, "code") ?? $"HTTP_{(int)status}",
            Field(error, "message") ?? response.ReasonPhrase ?? status.ToString(),
            details,
            RetryAfter(response));
    }

    private static string? Field(JsonElement? element, string name) =>
        element?.TryGetProperty(name, out var value) == true && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Retry-After as seconds, or as a date that is turned into the wait from now.</summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response) =>
        response.Headers.RetryAfter switch
        {
            { Delta: { } delta } => delta,
            { Date: { } date } => date > DateTimeOffset.UtcNow ? date - DateTimeOffset.UtcNow : TimeSpan.Zero,
            _ => null,
        };
}
