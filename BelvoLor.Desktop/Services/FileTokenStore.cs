using BelvoLor.Client.Auth;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// Keeps the refresh token in a file of its own in the app's config folder, readable by the user
/// alone where the file system has owner modes; never in the settings file and never in a log. A
/// file that cannot be read or written is a <see cref="TokenStoreException"/>, which the session
/// takes as "no stored sign-in".
/// </summary>
public sealed class FileTokenStore(string? path = null) : ITokenStore
{
    private readonly string _path = path ?? Path.Combine(JsonAppSettingsStore.AppFolder, "session");

    public string? LoadRefreshToken()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var token = File.ReadAllText(_path).Trim();
            return token.Length > 0 ? token : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new TokenStoreException("The stored sign-in could not be read.");
        }
    }

    public void SaveRefreshToken(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // The file is made owner-only before the token goes in.
            using (var stream = OperatingSystem.IsWindows()
                       ? new FileStream(temporary, FileMode.Create, FileAccess.Write)
                       : new FileStream(temporary, new FileStreamOptions
                       {
                           Mode = FileMode.Create,
                           Access = FileAccess.Write,
                           UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                       }))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(refreshToken);
            }

            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new TokenStoreException("The sign-in could not be stored.");
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new TokenStoreException("The stored sign-in could not be removed.");
        }
    }
}
