namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Bounded in-memory cache of decrypted image previews, avoiding a re-download per scroll.
public sealed class ImagePreviewCache
{
    /// Upper cap on cached image bytes; insert order evicts the oldest previews first.
    private const long MaxBytes = 24L * 1024 * 1024;

    /// <summary>
    /// A count cap besides the byte cap, so many small previews cannot grow the queue unbounded.
    /// </summary>
    private const int MaxItems = 40;

    private readonly Dictionary<string, byte[]> _items = new();
    private readonly Queue<string> _order = new();
    private long _bytes;

    public bool TryGet(string fileId, out byte[] bytes) => _items.TryGetValue(fileId, out bytes!);

    public void Add(string fileId, byte[] bytes)
    {
        // Duplicates are ignored rather than refreshed, keeping the byte total equal to the sum of
        // stored arrays.
        if (bytes.Length == 0 || _items.ContainsKey(fileId))
        {
            return;
        }

        _items[fileId] = bytes;
        _order.Enqueue(fileId);
        _bytes += bytes.Length;
        // The newest entry is always kept, even if it alone exceeds MaxBytes; with 2 MB previews
        // the byte cap allows about 12.
        while (_order.Count > MaxItems || (_bytes > MaxBytes && _order.Count > 1))
        {
            if (_order.Dequeue() is { } oldest && _items.Remove(oldest, out var removed))
            {
                _bytes -= removed.Length;
            }
        }
    }
}
