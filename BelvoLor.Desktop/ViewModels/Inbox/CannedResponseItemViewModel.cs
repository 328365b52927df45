/*
 * Wraps a canned response as one row in a list. It builds a single-line preview once, at
 * construction, and raises change notifications for the row's selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Projects a library response plus its row-local selection state.
public sealed partial class CannedResponseItemViewModel : ViewModelBase
{
    private const int PreviewLength = 90;

    public CannedResponseItemViewModel(CannedResponse response, bool showCategory)
    {
        Response = response;
        Preview = MakePreview(response.Content);
        ShowCategory = showCategory;
    }

    public CannedResponse Response { get; }

    public string Title => Response.Title;

    public string Content => Response.Content;

    public string Preview { get; }

    public string Category => Response.Category ?? string.Empty;

    public bool ShowCategory { get; }

    /// <summary>
    /// A non-empty shortcut gets a slash in front, so "greet" becomes "/greet". A null or empty
    /// shortcut gives an empty string.
    /// </summary>
    public string ShortcutText => Response.Shortcut is { Length: > 0 } requested
        ? "/" + requested
        : string.Empty;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    static string MakePreview(string content)
    {
        // Line breaks become spaces and the ends are trimmed, so the preview is one line. Text
        // longer than 90 characters is cut to 90 and an ellipsis is added, which gives 91
        // characters.
        var compact = content.ReplaceLineEndings(" ").Trim();
        return compact.Length <= PreviewLength
            ? compact
            : compact[..PreviewLength] + "…";
    }
}
