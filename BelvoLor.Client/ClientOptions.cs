using System.Text;
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client;

/// <summary>Where the client talks to, and how long a token renewal may take.</summary>
public sealed class BelvoLorClientOptions
{
    /// <summary>The REST base, e.g. <c>https://host/api/v1/</c>; its path must end in a slash.</summary>
    public required Uri ApiBaseUrl { get; init; }

    /// <summary>The realtime endpoint (<c>wss://…</c>).</summary>
    public required Uri WebSocketUrl { get; init; }

    /// <summary>One timeout for the refresh call and the tenant switch that may follow it.</summary>
    public TimeSpan RefreshTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// The claims of an access token, read without checking its signature: the server decides, the
/// client only needs to know which tenant and user a token speaks for.
/// </summary>
public sealed record JwtClaims(string? TenantId, string? UserId)
{
    /// <summary>Null for anything that is not a JWT with a JSON payload.</summary>
    public static JwtClaims? TryParse(string accessToken)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            // The payload is base64url without padding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                ? new JwtClaims(JsonShapes.Text(root, "tenant_id"), JsonShapes.Text(root, "user_id"))
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
