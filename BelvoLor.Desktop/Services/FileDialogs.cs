using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Services;

/// <summary>The system's file dialogs.</summary>
public interface IFileDialogs
{
    /// <summary>Asks where to save; null when the dialog was cancelled.</summary>
    Task<SaveTarget?> SaveFileAsync(string suggestedName);

    /// <summary>Asks for files to send; empty when the dialog was cancelled.</summary>
    Task<IReadOnlyList<IPickedFile>> PickFilesAsync();
}

/// <summary>Where a save goes: the stream to write (the caller disposes it) and, when the
/// system has one, the file's local path.</summary>
public sealed record SaveTarget(Stream Stream, string? LocalPath);

/// <summary>A file the user picked or dropped, read only when it is sent.</summary>
public interface IPickedFile
{
    string Name { get; }

    string MimeType { get; }

    long Size { get; }

    Task<Stream> OpenReadAsync();
}

/// <summary>Files dropped on a drop target; <see cref="HadUnsupportedItems"/> says that
/// something besides files (a folder, a text snippet) was in the drag and left out.</summary>
public sealed record FileDrop(IReadOnlyList<IPickedFile> Files, bool HadUnsupportedItems);

/// <summary>A picked file from Avalonia's storage provider.</summary>
public sealed class StoragePickedFile : IPickedFile
{
    private readonly IStorageFile _file;

    private StoragePickedFile(IStorageFile file, long size)
    {
        _file = file;
        Name = file.Name;
        MimeType = FileTypes.MimeType(file.Name);
        Size = size;
    }

    public string Name { get; }

    public string MimeType { get; }

    public long Size { get; }

    /// <summary>Reads the file's size up front, since the upload is announced with it.</summary>
    public static async Task<IPickedFile> CreateAsync(IStorageFile file)
    {
        var properties = await file.GetBasicPropertiesAsync();
        long size = properties.Size is { } known ? (long)known : 0;
        if (size == 0 && file.TryGetLocalPath() is { } path)
            size = new FileInfo(path).Length;
        return new StoragePickedFile(file, size);
    }

    public Task<Stream> OpenReadAsync() => _file.OpenReadAsync();
}

/// <summary>
/// The file dialogs of the window the app shows, through Avalonia's storage provider. Without a
/// window (during start-up) a save is cancelled and nothing is picked.
/// </summary>
public sealed class AvaloniaFileDialogs(Func<TopLevel?> topLevel) : IFileDialogs
{
    public async Task<SaveTarget?> SaveFileAsync(string suggestedName)
    {
        if (topLevel()?.StorageProvider is not { CanSave: true } storage)
            return null;

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.SaveFileDialogTitle,
            SuggestedFileName = suggestedName,
            ShowOverwritePrompt = true,
        });
        return file is null ? null : new SaveTarget(await file.OpenWriteAsync(), file.TryGetLocalPath());
    }

    public async Task<IReadOnlyList<IPickedFile>> PickFilesAsync()
    {
        if (topLevel()?.StorageProvider is not { CanOpen: true } storage)
            return [];

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.FileDialogTitle,
            AllowMultiple = true,
        });
        var picked = new List<IPickedFile>(files.Count);
        foreach (var file in files)
            picked.Add(await StoragePickedFile.CreateAsync(file));
        return picked;
    }
}
