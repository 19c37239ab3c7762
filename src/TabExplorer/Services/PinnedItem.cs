namespace TabExplorer.Services;

/// <summary>One pinned file or folder, as stored in pins.json.</summary>
public sealed class PinnedItem
{
    /// <summary>Full path of the pinned item.</summary>
    public string Path { get; set; } = "";

    /// <summary>True for a folder, false for a file.</summary>
    public bool IsDirectory { get; set; }
}
