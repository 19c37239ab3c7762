namespace TabExplorer.Models;

/// <summary>One clickable piece of a path — a drive, a folder, or a file.</summary>
public sealed class BreadcrumbSegment
{
    /// <summary>Text shown for this segment.</summary>
    public required string Label { get; init; }

    /// <summary>Full path this segment navigates to.</summary>
    public required string Path { get; init; }
}
