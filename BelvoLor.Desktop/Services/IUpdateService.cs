namespace BelvoLor.Desktop.Services;

/// <summary>Looks for, downloads and installs a newer version of the app.</summary>
public interface IUpdateService
{
    /// <summary>False when this run was not installed in a way that can be updated.</summary>
    bool CanUpdate { get; }

    /// <summary>Whether installing ends this run and starts the new version.</summary>
    bool RestartsApp { get; }

    /// <param name="throwOnError">Whether a failed check throws; otherwise it finds nothing.</param>
    /// <returns>The newer version, or null when this one is current.</returns>
    Task<AvailableUpdate?> CheckAsync(bool throwOnError, CancellationToken cancellationToken = default);

    /// <param name="progress">Called with 0..100 as the download goes on.</param>
    Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken = default);

    /// <summary>Hands the downloaded update to the installer that runs once the app has closed.</summary>
    void ApplyAfterExit(AvailableUpdate update);
}

/// <summary>A newer version found by a check.</summary>
/// <param name="Notes">Release notes by language code ("de", "en").</param>
public sealed record AvailableUpdate(string Version, Uri? DownloadUrl, IReadOnlyDictionary<string, string>? Notes)
{
    /// <summary>The notes in the UI language, or null when there are none in it.</summary>
    public string? NotesFor(bool german) => Notes?.GetValueOrDefault(german ? "de" : "en");
}

/// <summary>An update was found but refused: its signature or source could not be trusted.</summary>
public sealed class UntrustedUpdateException(string message) : Exception(message);

/// <summary>
/// A run that no installer put in place (started from a build) has nothing to update: the About
/// dialog says so and offers no check, so none of these is ever asked for more than that.
/// </summary>
public sealed class NotInstalledUpdateService : IUpdateService
{
    public bool CanUpdate => false;

    public bool RestartsApp => false;

    public Task<AvailableUpdate?> CheckAsync(bool throwOnError, CancellationToken cancellationToken = default) =>
        Task.FromResult<AvailableUpdate?>(null);

    public Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public void ApplyAfterExit(AvailableUpdate update)
    {
    }
}
