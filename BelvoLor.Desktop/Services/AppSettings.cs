using System.Text.Json;

namespace BelvoLor.Desktop.Services;

/// <summary>The local settings of this installation: what the app remembers between runs.</summary>
public interface IAppSettingsStore
{
    AppSettings Settings { get; }

    /// <summary>Writes the settings as they are now.</summary>
    void Save();
}

/// <summary>
/// What the app keeps on this machine only. Nothing here is a secret: the refresh token has its
/// own store.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The address of the last successful sign-in, offered again at the next one.</summary>
    public string? LastEmail { get; set; }

    /// <summary>The workspace the user chose last; null lets the server pick.</summary>
    public string? PreferredTenantId { get; set; }

    /// <summary>Identifies this installation to the server (trusted devices for two-factor
    /// sign-in); made once and kept.</summary>
    public string DeviceId { get; init; } = string.Empty;

    public bool CheckUpdatesOnStart { get; set; } = true;

    /// <summary>When the last update check was tried, as an ISO 8601 ("O") UTC string.</summary>
    public string? LastUpdateCheckUtc { get; set; }
}

/// <summary>
/// The settings as a JSON file in the user's config folder
/// (<see cref="Environment.SpecialFolder.ApplicationData"/>/BelvoLor/settings.json). A missing or
/// unreadable file gives the defaults; the device id is made on the first run and saved at once.
/// </summary>
public sealed class JsonAppSettingsStore : IAppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public JsonAppSettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(AppFolder, "settings.json");
        var loaded = Load(_path);
        Settings = loaded is { DeviceId.Length: > 0 } ? loaded : new AppSettings
        {
            LastEmail = loaded?.LastEmail,
            PreferredTenantId = loaded?.PreferredTenantId,
            DeviceId = Guid.NewGuid().ToString("N"),
            CheckUpdatesOnStart = loaded?.CheckUpdatesOnStart ?? true,
            LastUpdateCheckUtc = loaded?.LastUpdateCheckUtc,
        };
        if (!ReferenceEquals(Settings, loaded))
            Save();
    }

    /// <summary>The folder the app keeps its settings and its sign-in in. The user's config folder is
    /// created when missing; unverified it would read as empty and the folder land in the working directory.</summary>
    public static string AppFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BelvoLor");

    public AppSettings Settings { get; }

    /// <summary>
    /// Writes to a temporary file first and then replaces the old one, so a crash mid-write never
    /// leaves half a file. A folder that cannot be written keeps the settings for this run only.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Settings, JsonOptions));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("Settings not saved: " + exception.GetType().Name);
        }
    }

    private static AppSettings? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
