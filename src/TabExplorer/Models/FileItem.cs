using System.Windows.Media;
using TabExplorer.Helpers;

namespace TabExplorer.Models;

/// <summary>
/// Row data is fixed at creation except Icon and Thumbnail, which can be set later and raise change
/// notifications.
/// </summary>
public sealed class FileItem : ObservableObject
{
    private ImageSource? _icon;
    private ImageSource? _thumbnail;

    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required bool IsDirectory { get; init; }
    public bool IsDrive { get; init; }
    public bool IsSpecial { get; init; }
    public bool IsHidden { get; init; }
    public long SizeBytes { get; init; }
    public DateTime? Modified { get; init; }

    /// <summary>Used space on a drive, or this folder's share of its volume — 0..100.</summary>
    public double UsagePercent { get; init; }
    public bool ShowUsage { get; init; }

    /// <summary>Name similarity for a fuzzy search. Higher is a closer match; 0 when not searching.</summary>
    public int SearchScore { get; init; }

    // Precomputed strings: the list has to re-render every row on each paint, so any
    // per-render formatting work multiplies by the number of visible rows.
    public string Extension { get; init; } = "";
    public string TypeName { get; init; } = "";
    public string SizeDisplay { get; init; } = "";
    public string ModifiedDisplay { get; init; } = "";
    public string UsageText { get; init; } = "";
    public string LocationDisplay { get; init; } = "";

    public ImageSource? Icon
    {
        get => _icon;
        // Preview is derived from both images, so a change to either must also notify Preview, or
        // the pane keeps showing the old image.
        set { if (Set(ref _icon, value)) Raise(nameof(Preview)); }
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set { if (Set(ref _thumbnail, value)) Raise(nameof(Preview)); }
    }

    /// <summary>Shown in the Preview pane — the real thumbnail when we have one.</summary>
    public ImageSource? Preview => _thumbnail ?? _icon;
}
