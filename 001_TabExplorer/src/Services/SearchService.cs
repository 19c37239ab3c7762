using System.Collections.Concurrent;
using System.IO;

namespace TabExplorer.Services;

/// <summary>
/// Size -1 and a null Modified mean the value wasn't collected, which is distinct from a size of
/// zero.
/// </summary>
public readonly record struct SearchHit(
    string Path,
    string Name,
    bool IsDirectory,
    string Location,
    int Score,
    long Size = -1,
    DateTime? Modified = null);

/// <summary>
/// A pre-parsed search query: required, excluded and either-or terms, wildcards, extensions,
/// a name regex, path terms, a folder/file restriction, and size and modified-date bounds.
/// </summary>
public sealed class SearchQuery
{
    public bool IsEmpty { get; init; }
    public IReadOnlyList<string> Required { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Excluded { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyList<string>> OrGroups { get; init; } = Array.Empty<IReadOnlyList<string>>();
    public IReadOnlyList<string> Wildcards { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Extensions { get; init; } = Array.Empty<string>();
    public string? RegexPattern { get; init; }
    public IReadOnlyList<string> PathTerms { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A null value here means both folders and files match. The size and date bounds are likewise
    /// unbounded when null.
    /// </summary>
    public bool? DirectoriesOnly { get; init; }
    public long? MinSize { get; init; }
    public long? MaxSize { get; init; }
    public DateTime? ModifiedAfter { get; init; }
    public DateTime? ModifiedBefore { get; init; }
}
