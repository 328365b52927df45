namespace BelvoLor.Desktop.Services;

/// <summary>
/// Where opened attachments are downloaded to: the user's Downloads folder, under a name that
/// never replaces a file already there.
/// </summary>
public sealed class DownloadStore(string? folder = null)
{
    private readonly string _folder = folder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>A free path for the file: "report.pdf", then "report (2).pdf" and so on.</summary>
    public string NewTargetPath(string fileName)
    {
        Directory.CreateDirectory(_folder);
        var name = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var path = Path.Combine(_folder, fileName);
        for (int number = 2; File.Exists(path); number++)
            path = Path.Combine(_folder, $"{name} ({number}){extension}");
        return path;
    }

    /// <summary>
    /// Marks a downloaded file as coming from the internet, so Windows asks before running or
    /// opening it with full rights (the Zone.Identifier stream, zone 3). Other systems have no
    /// such mark. A file system without alternate streams leaves the file unmarked.
    /// </summary>
    public static void MarkAsDownloaded(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            System.Diagnostics.Trace.TraceWarning("Download not marked: " + exception.GetType().Name);
        }
    }
}
