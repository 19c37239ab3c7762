using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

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

/// <summary>
/// Turns the search box's text into a <see cref="SearchQuery"/> and walks a folder tree for the
/// entries that meet every condition of it, scored by how closely their names match.
/// </summary>
public static class SearchService
{
    // Exact beats prefix beats contained beats letters-in-order; a hit adds up its terms.
    private const int ExactScore = 100;
    private const int PrefixScore = 75;
    private const int ContainsScore = 50;
    private const int InOrderScore = 25;

    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        // Unreadable folders are skipped; hidden and system entries are searched like any other.
        IgnoreInaccessible = true,
        AttributesToSkip = 0,
    };

    /// <summary>
    /// Splits the text at white space (a "quoted phrase" stays one plain term) and sorts each
    /// term by its prefix. A size or dm term whose value doesn't parse is dropped; blank text gives
    /// an IsEmpty query.
    /// </summary>
    public static SearchQuery Parse(string text)
    {
        var required = new List<string>();
        var excluded = new List<string>();
        var orGroups = new List<IReadOnlyList<string>>();
        var wildcards = new List<string>();
        var extensions = new List<string>();
        var pathTerms = new List<string>();
        string? regex = null;
        bool? directoriesOnly = null;
        long? minSize = null, maxSize = null;
        DateTime? after = null, before = null;

        foreach (var (term, quoted) in Tokenize(text))
        {
            if (quoted)
                required.Add(term);
            else if (Value(term, "ext:") is { } ext)
                extensions.AddRange(ext.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                       .Select(e => e.TrimStart('.')));
            else if (Value(term, "regex:") is { } pattern)
                regex = pattern;
            else if (Value(term, "path:") is { } pathTerm)
                pathTerms.Add(pathTerm);
            else if (term.Equals("folder:", StringComparison.OrdinalIgnoreCase))
                directoriesOnly = true;
            else if (term.Equals("file:", StringComparison.OrdinalIgnoreCase))
                directoriesOnly = false;
            else if (Value(term, "size:") is { Length: > 1 } size)
            {
                if (TryParseSize(size[1..], out var bytes))
                {
                    if (size[0] == '>') minSize = bytes;
                    else if (size[0] == '<') maxSize = bytes;
                }
            }
            else if (Value(term, "dm:") is { Length: > 1 } date)
            {
                if (DateTime.TryParse(date[1..], CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                {
                    if (date[0] == '>') after = day;
                    else if (date[0] == '<') before = day;
                }
            }
            else if (term.Length > 1 && term[0] == '-')
                excluded.Add(term[1..]);
            else if (term.Contains('|'))
                orGroups.Add(term.Split('|', StringSplitOptions.RemoveEmptyEntries));
            else if (term.IndexOfAny(new[] { '*', '?' }) >= 0)
                wildcards.Add(term);
            else
                required.Add(term);
        }

        return new SearchQuery
        {
            IsEmpty = string.IsNullOrWhiteSpace(text),
            Required = required,
            Excluded = excluded,
            OrGroups = orGroups,
            Wildcards = wildcards,
            Extensions = extensions,
            RegexPattern = regex,
            PathTerms = pathTerms,
            DirectoriesOnly = directoriesOnly,
            MinSize = minSize,
            MaxSize = maxSize,
            ModifiedAfter = after,
            ModifiedBefore = before,
        };
    }

    /// <summary>
    /// Every entry below <paramref name="root"/> (below every ready drive for "::ThisPC" and
    /// "::Pinned") that meets the query, best score first. An invalid regex gives no hits; a root
    /// that can't be read gives none from it. Throws OperationCanceledException once cancelled.
    /// </summary>
    public static List<SearchHit> Search(string root, SearchQuery query, CancellationToken token)
    {
        Regex? regex = null;
        if (query.RegexPattern is not null)
        {
            try { regex = new Regex(query.RegexPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
            catch (ArgumentException) { return new List<SearchHit>(); }
        }

        var wildcards = query.Wildcards
            .Select(w => new Regex("^" + Regex.Escape(w).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();

        var roots = KnownFolders.IsSpecial(root)
            ? DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName)
            : new[] { root };

        var hits = new List<SearchHit>();
        foreach (var start in roots)
        {
            try
            {
                foreach (var info in new DirectoryInfo(start).EnumerateFileSystemInfos("*", Walk))
                {
                    token.ThrowIfCancellationRequested();
                    if (Score(info, query, regex, wildcards) is not int score)
                        continue;

                    var isDirectory = info is DirectoryInfo;
                    hits.Add(new SearchHit(
                        info.FullName,
                        info.Name,
                        isDirectory,
                        Path.GetDirectoryName(info.FullName) ?? "",
                        score,
                        isDirectory ? -1 : ((FileInfo)info).Length,
                        isDirectory ? null : info.LastWriteTime));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // What this root could not give is skipped; the hits found so far stay.
            }
        }

        token.ThrowIfCancellationRequested();
        return hits.OrderByDescending(h => h.Score)
                   .ThenBy(h => h.Name, StringComparer.CurrentCultureIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// The entry's score, or null when a condition fails. Size bounds hold for files only; date
    /// bounds compare whole days, so dm:&gt;2024-01-31 starts on February 1st.
    /// </summary>
    private static int? Score(FileSystemInfo info, SearchQuery query, Regex? regex, List<Regex> wildcards)
    {
        var name = info.Name;
        var isDirectory = info is DirectoryInfo;

        if (query.DirectoriesOnly is bool directoriesOnly && directoriesOnly != isDirectory) return null;
        if (query.Excluded.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase))) return null;
        if (query.OrGroups.Any(g => !g.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase)))) return null;
        if (wildcards.Any(w => !w.IsMatch(name))) return null;
        if (query.Extensions.Count > 0 &&
            !query.Extensions.Contains(Path.GetExtension(name).TrimStart('.'), StringComparer.OrdinalIgnoreCase)) return null;
        if (regex is not null && !regex.IsMatch(name)) return null;
        if (query.PathTerms.Any(t => !info.FullName.Contains(t, StringComparison.OrdinalIgnoreCase))) return null;

        if (query.MinSize is not null || query.MaxSize is not null)
        {
            if (info is not FileInfo file) return null;
            if (file.Length <= query.MinSize || file.Length >= query.MaxSize) return null;
        }
        if (info.LastWriteTime.Date <= query.ModifiedAfter?.Date) return null;
        if (info.LastWriteTime.Date >= query.ModifiedBefore?.Date) return null;

        var score = 0;
        foreach (var term in query.Required)
        {
            var termScore = TermScore(name, term);
            if (termScore == 0) return null;
            score += termScore;
        }
        return score;
    }

    /// <summary>
    /// How closely a name matches one term: the exact name (with or without its extension), a
    /// prefix, contained, or its letters in order; 0 when none of these holds.
    /// </summary>
    private static int TermScore(string name, string term)
    {
        if (name.Equals(term, StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(name).Equals(term, StringComparison.OrdinalIgnoreCase))
            return ExactScore;
        if (name.StartsWith(term, StringComparison.OrdinalIgnoreCase)) return PrefixScore;
        if (name.Contains(term, StringComparison.OrdinalIgnoreCase)) return ContainsScore;

        var next = 0;
        foreach (var c in name)
        {
            if (next < term.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(term[next]))
                next++;
        }
        return next == term.Length ? InOrderScore : 0;
    }

    /// <summary>The value after a case-insensitive prefix, or null when the term lacks it.</summary>
    private static string? Value(string term, string prefix) =>
        term.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? term[prefix.Length..] : null;

    /// <summary>A number with an optional unit b, kb, mb or gb; plain numbers are bytes.</summary>
    private static bool TryParseSize(string text, out long bytes)
    {
        var value = text.Trim().ToLowerInvariant();
        long unit = value.EndsWith("gb") ? 1L << 30 : value.EndsWith("mb") ? 1L << 20 : value.EndsWith("kb") ? 1L << 10 : 1;
        var ok = double.TryParse(value.TrimEnd('g', 'm', 'k', 'b'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
        bytes = (long)(number * unit);
        return ok;
    }

    /// <summary>
    /// Splits at white space outside double quotes; the quotes are dropped, and a term that began
    /// with one is marked quoted.
    /// </summary>
    private static IEnumerable<(string Term, bool Quoted)> Tokenize(string text)
    {
        var term = new StringBuilder();
        bool inQuotes = false, quoted = false;
        foreach (var c in text + " ")
        {
            if (c == '"')
            {
                if (term.Length == 0) quoted = true;
                inQuotes = !inQuotes;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (term.Length > 0) yield return (term.ToString(), quoted);
                term.Clear();
                quoted = false;
            }
            else
                term.Append(c);
        }
    }
}
