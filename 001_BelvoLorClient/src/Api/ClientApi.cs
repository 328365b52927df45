using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Client.Api;

public static class ReactionKeys
{
    public const string ThumbsUp = "thumbsup";
    public const string Heart = "heart";
    public const string Laugh = "laugh";
    public const string Wow = "wow";
    public const string Sad = "sad";
    public const string Clap = "clap";

    public static readonly IReadOnlyList<string> All =
        [ThumbsUp, Heart, Laugh, Wow, Sad, Clap];

    public static bool IsKnown(string key) => key is not null && All.Contains(key);

    /// <summary>
    /// Returns null for any key not in All.
    /// </summary>
    public static string? Character(string key) => key switch
    {
        ThumbsUp => "👍",
        Heart => "❤️",
        Laugh => "😂",
        Wow => "😮",
        Sad => "😢",
        Clap => "👏",
        _ => null
    };

    /// <summary>
    /// Keys outside All sort after every known key, at index All.Count (6); e.g. Heart gives 1,
    /// "smile" gives 6, so unknown reactions keep a stable place at the end.
    /// </summary>
    public static int Order(string key) =>
        All.ToList().IndexOf(key) is var index && index >= 0 ? index : All.Count;
}

public static class MessageTranslations
{
    /// <summary>
    /// Accepts exactly two lowercase ASCII letters, so "EN", "eng" and null are rejected.
    /// </summary>
    public static bool IsLanguageCode(string? value) =>
        value?.Length == 2 && value.All(character => character is >= 'a' and <= 'z');

    public static string? Translation(JsonElement? metadata, string language)
    {
        var translations = JsonShapes.Object(metadata, "translations");
        var text = JsonShapes.Text(translations, language);
        // An empty translation string is treated the same as no translation and returns null.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    public static bool Failed(JsonElement? metadata, string language) =>
        JsonShapes.Object(metadata, "translation_errors")?.TryGetProperty(language, out _) == true;

    /// <summary>
    /// True only when some language other than the given one has an error entry; an error for the
    /// requested language alone gives false.
    /// </summary>
    public static bool FailedOtherThan(JsonElement? metadata, string language) =>
        JsonShapes.Object(metadata, "translation_errors") is { } errors
            && errors.EnumerateObject().Any(error => error.Name != language);

    public static string? SourceLanguage(JsonElement? metadata) =>
        JsonShapes.Text(metadata, "language_code");
}
