using System;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Converters;

/// <summary>
/// Presence-color brushes shared across the UI, so the same state shows the
/// same green/amber/red/grey everywhere.
/// </summary>
public static class PresenceBrushes
{
    /// <summary>
    /// Immutable brushes are frozen, so one shared instance can sit in any number of visual trees
    /// and be read from any thread.
    /// </summary>
    public static readonly IBrush Online = new ImmutableSolidColorBrush(Color.Parse("#22C55E"));
    public static readonly IBrush Idle = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
    public static readonly IBrush Busy = new ImmutableSolidColorBrush(Color.Parse("#EF4444"));
    public static readonly IBrush Offline = new ImmutableSolidColorBrush(Color.Parse("#9CA3AF"));
}

/// <summary>
/// Converters owned by the chat UI. Keeping conversion logic here keeps the XAML
/// declarative.
/// </summary>
public static class AppConverters
{
    /// <summary>
    /// Non-empty byte array → decoded image; missing/empty/undecodable → null.
    /// </summary>
    public static readonly IValueConverter PreviewImage = new FuncValueConverter<byte[]?, Bitmap?>(bytes =>
    {
        // Null and zero-length arrays both end here, so an absent attachment and an empty one
        // render the same way.
        if (bytes is not { Length: > 0 })
        {
            return null;
        }
        try
        {
            // The stream is disposed when this lambda returns; the Bitmap decodes the data while
            // it is being built, so it does not keep the stream open.
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // Corrupt or unsupported image data shows as no preview instead of throwing out of the
            // binding.
            return null;
        }
    });

    /// <summary>
    /// Deterministic accent per username — a stable-hash palette pick so a
    /// peer always gets the same color in every surface.
    /// </summary>
    private static readonly IBrush[] AvatarPalette =
    [
        new ImmutableSolidColorBrush(Color.Parse("#4F46E5")), // indigo
        new ImmutableSolidColorBrush(Color.Parse("#0284C7")), // sky
        new ImmutableSolidColorBrush(Color.Parse("#0D9488")), // teal
        new ImmutableSolidColorBrush(Color.Parse("#059669")), // green
        new ImmutableSolidColorBrush(Color.Parse("#D97706")), // amber
        new ImmutableSolidColorBrush(Color.Parse("#EA580C")), // orange
        new ImmutableSolidColorBrush(Color.Parse("#DB2777")), // pink
        new ImmutableSolidColorBrush(Color.Parse("#7C3AED")), // violet
    ];

    /// FNV-1a — stable across runtimes/versions, unlike string.GetHashCode (whose
    /// per-process seeding would reshuffle every avatar color on each launch).
    private static uint StableHash(string value)
    {
        unchecked
        {
            // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime; changing either
            // recolors every avatar.
            var hash = 2166136261u;
            // A null name hashes as the empty string, so it still maps to a fixed palette slot.
            foreach (var c in value ?? string.Empty)
            {
                // Wraparound is intended, and unchecked keeps a checked build from throwing
                // OverflowException here.
                hash = (hash ^ c) * 16777619u;
            }
            // The hash is uint so the modulo below can never yield a negative index. For example,
            // hash 13 with 8 colors picks slot 5.
            return hash;
        }
    }

    /// <summary>Username → accent brush, stable across launches.</summary>
    public static readonly IValueConverter AvatarBrush = new FuncValueConverter<string, IBrush>(
        name => AvatarPalette[(int)(StableHash(name) % (uint)AvatarPalette.Length)]);

    /// <summary>
    /// Visitor device presence → brush (green=online, amber=idle/background,
    /// grey=anything else).
    /// </summary>
    public static readonly IValueConverter VisitorPresenceBrush = new FuncValueConverter<string, IBrush>(presence =>
        presence switch
        {
            "online" => PresenceBrushes.Online,
            "idle" or "background" => PresenceBrushes.Idle,
            _ => PresenceBrushes.Offline,
        });

    /// <summary>Team-member presence → brush (green=online, amber=away, grey=anything else).</summary>
    public static readonly IValueConverter TeamPresenceBrush = new FuncValueConverter<string, IBrush>(presence =>
        presence switch
        {
            "online" => PresenceBrushes.Online,
            "away" => PresenceBrushes.Idle,
            _ => PresenceBrushes.Offline,
        });

    /// <summary>
    /// Self status → indicator brush: green=online, red=busy, grey=offline.
    /// Self status deliberately has no amber/idle.
    /// </summary>
    public static readonly IValueConverter AvailabilityBrush = new FuncValueConverter<string, IBrush>(status =>
        status switch
        {
            "online" => PresenceBrushes.Online,
            "busy" => PresenceBrushes.Busy,
            _ => PresenceBrushes.Offline,
        });

    /// <summary>
    /// Contact tag → the remove glyph's localized tooltip.
    /// </summary>
    public static readonly IValueConverter TagRemoveName = new FuncValueConverter<string, string>(
        tag => L.ContactTagRemove(tag ?? string.Empty));
}
