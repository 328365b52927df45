/*
 * Records for the JSON bodies returned by the auth endpoints, including a token type that keeps
 * its secrets out of its string form and a user type that derives a display name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoLor.Client.Auth;

public sealed record PublicConfig(
    bool GoogleEnabled,
    bool DratanorEnabled,
    bool RegistrationEnabled,
    string PlatformName)
{
    /// <summary>
    /// Collects any JSON properties that do not map to the constructor parameters.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; init; }
}

public sealed record LoginCheckResult(bool HasPassword, bool Exists)
{
}

public sealed record EmailStartResult(string Status, int ExpiresIn);

public sealed record TokenPair(string AccessToken, string RefreshToken, int ExpiresIn)
{
    /// <summary>
    /// Replaces the generated record ToString so that printing a TokenPair shows only ExpiresIn and
    /// never the token strings.
    /// </summary>
    public override string ToString() => $"TokenPair {{ ExpiresIn = {ExpiresIn} }}";
}

public sealed record UserInfo(
    string Id,
    string? Uuid,
    string? Email,
    string? FirstName,
    string? LastName,
    string? Language,
    bool IsSuperAdmin,
    bool? HasPassword)
{
    /// <summary>
    /// Joins the first and last name and trims the result; FirstName "Ana" with a null LastName
    /// gives "Ana", while both null give an empty string and fall back to Email, then Id.
    /// </summary>
    public string DisplayName
        => $"{FirstName} {LastName}".Trim() is { Length: > 0 } name ? name : Email ?? Id;
}
