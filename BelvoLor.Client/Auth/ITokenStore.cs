namespace BelvoLor.Client.Auth;

/// <summary>
/// Secure persistence for the refresh token only. Each platform implementation
/// must keep the refresh token out of plain preferences and out of logs. The
/// access token is never persisted.
/// </summary>
public interface ITokenStore
{
    /// <summary>Returns the stored refresh token, if any.</summary>
    string? LoadRefreshToken();

    /// <summary>Persists the refresh token.</summary>
    void SaveRefreshToken(string refreshToken);

    /// <summary>Removes any stored refresh token.</summary>
    void Clear();
}
