namespace BelvoLor.Desktop.Services;

/// <summary>Puts text on the system clipboard.</summary>
public interface IClipboardService
{
    /// <summary>False when the text could not be copied; the caller leaves it where it is.</summary>
    Task<bool> CopyAsync(string text);
}
