using TabExplorer.Helpers;
using TabExplorer.Services;

namespace TabExplorer.Models;

/// <summary>
/// One tab of the main window: the location it shows, how it shows it, and what it last listed.
/// Title and IsActive raise change notifications for the tab strip; the rest is read by the window
/// when it draws the tab.
/// </summary>
public sealed class ExplorerTab : ObservableObject
{
    private string _title = "";
    private bool _isActive;

    public string Title { get => _title; set => Set(ref _title, value); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    /// <summary>A folder path, or one of the KnownFolders pages.</summary>
    public string Path { get; set; } = KnownFolders.ThisPC;
    public ExplorerViewMode ViewMode { get; set; }

    /// <summary>The folder's entries, or the hits of a search from it, in the order they came.</summary>
    public IReadOnlyList<FileItem> Items { get; set; } = Array.Empty<FileItem>();

    /// <summary>An error or state shown in place of the list; empty when there is none.</summary>
    public string Message { get; set; } = "";

    /// <summary>True while Items holds the hits of the query in SearchText.</summary>
    public bool IsSearch { get; set; }
    public string SearchText { get; set; } = "";

    /// <summary>The Details column header last clicked, or null for the order the items came in.</summary>
    public string? SortColumn { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>Cancelled and replaced whenever the tab goes elsewhere: listing, search and thumbnails.</summary>
    public CancellationTokenSource Cancellation { get; set; } = new();
}
