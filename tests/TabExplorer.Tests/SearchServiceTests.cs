/*
 * Tests SearchService in two steps. Parse turns query text into separate term lists and limits,
 * and Search walks a root folder with that query, returning hits with a name, location, size, date
 * and score. Each test gets its own temporary root, which Dispose removes.
 */
using TabExplorer.Services;

namespace TabExplorer.Tests;

public sealed class SearchServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tabexplorer-search-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any missing parent folders, writes a zero-filled file of the given length and
    /// returns its full path.
    /// </summary>
    private string Write(string relative, int bytes)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void ParseSortsEachKindOfTerm()
    {
        // A leading minus excludes a term, a bar makes an OR group, and ? or * makes a wildcard.
        // ext: splits on semicolons and drops a leading dot, sizes use binary units (10mb is
        // 10485760) and quotes keep a phrase as one term.
        var query = SearchService.Parse(
            "plan -draft a|b *.jp? ext:jpg;.PNG regex:^x\\d path:Work folder: size:>10mb size:<1kb " +
            "dm:>2024-01-31 dm:<2024-12-31 \"two words\"");

        Assert.False(query.IsEmpty);
        Assert.Equal(new[] { "plan", "two words" }, query.Required);
        Assert.Equal(new[] { "draft" }, query.Excluded);
        Assert.Equal(new[] { "a", "b" }, Assert.Single(query.OrGroups));
        Assert.Equal(new[] { "*.jp?" }, query.Wildcards);
        Assert.Equal(new[] { "jpg", "PNG" }, query.Extensions);
        Assert.Equal("^x\\d", query.RegexPattern);
        Assert.Equal(new[] { "Work" }, query.PathTerms);
        Assert.True(query.DirectoriesOnly);
        Assert.Equal(10L * 1024 * 1024, query.MinSize);
        Assert.Equal(1024L, query.MaxSize);
        Assert.Equal(new DateTime(2024, 1, 31), query.ModifiedAfter);
        Assert.Equal(new DateTime(2024, 12, 31), query.ModifiedBefore);

        Assert.False(SearchService.Parse("file:").DirectoriesOnly);
        Assert.True(SearchService.Parse("   ").IsEmpty);
    }

    /// <summary>
    /// Expected names are separated by spaces. Folders can be hits too, matching ignores case, and
    /// an invalid regex gives no hits rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("plan", "plan.txt")]
    [InlineData("file: -AN", "beach.jpg budget.xlsx city.png old.log")]
    [InlineData("BEACH|city", "beach.jpg city.png")]
    [InlineData("c?ty.*", "city.png")]
    [InlineData("ext:png;.log", "city.png old.log")]
    [InlineData("regex:^b.*[xg]$", "beach.jpg budget.xlsx")]
    [InlineData("path:PHOTOS", "beach.jpg city.png photos")]
    [InlineData("folder:", "docs photos")]
    [InlineData("size:>1kb", "beach.jpg budget.xlsx")]
    [InlineData("size:<60b", "old.log plan.txt")]
    [InlineData("dm:<2021-01-01", "old.log")]
    [InlineData("file: dm:>2020-06-15", "beach.jpg budget.xlsx city.png plan.txt")]
    [InlineData("regex:[", "")]
    public void EveryConditionMustHold(string text, string expected)
    {
        Write(Path.Combine("docs", "plan.txt"), 10);
        Write(Path.Combine("docs", "budget.xlsx"), 2000);
        Write(Path.Combine("photos", "beach.jpg"), 3000);
        Write(Path.Combine("photos", "city.png"), 100);
        // dm:>2020-06-15 still leaves out old.log, written at noon that day, so dates are expected
        // to compare by whole days.
        File.SetLastWriteTime(Write("old.log", 50), new DateTime(2020, 6, 15, 12, 0, 0));

        var hits = SearchService.Search(_root, SearchService.Parse(text), CancellationToken.None);

        Assert.Equal(expected.Split(' ', StringSplitOptions.RemoveEmptyEntries).Order(),
                     hits.Select(h => h.Name).Order());
    }

    [Fact]
    public void HitsComeBestFirstWithTheirFolderSizeAndDate()
    {
        var exact = Write("report.pdf", 7);
        Write("readportal.txt", 1);
        Write(Path.Combine("sub", "annual-report.txt"), 1);
        Write("reporting.txt", 1);
        Write("unrelated.txt", 1);

        var hits = SearchService.Search(_root, SearchService.Parse("REPORT"), CancellationToken.None);

        // Scores step down by 25 with the ignored-case term: an exact name scores 100, a prefix
        // 75, containing the term 50, and its letters in order with gaps 25. unrelated.txt scores
        // nothing and is left out.
        Assert.Equal(new[] { "report.pdf", "reporting.txt", "annual-report.txt", "readportal.txt" },
                     hits.Select(h => h.Name));
        Assert.Equal(new[] { 100, 75, 50, 25 }, hits.Select(h => h.Score));
        Assert.Equal(_root, hits[0].Location);
        Assert.Equal(7, hits[0].Size);
        Assert.Equal(File.GetLastWriteTime(exact), hits[0].Modified);

        // folder: sub finds only the folder, not annual-report.txt inside it. Folder hits carry a
        // Size of -1 and no date.
        var folder = Assert.Single(SearchService.Search(_root, SearchService.Parse("folder: sub"), CancellationToken.None));
        Assert.Equal(-1, folder.Size);
        Assert.Null(folder.Modified);
    }

    [Fact]
    public void CancelledSearchStops()
    {
        Write("a.txt", 1);
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before Search starts, so Search must throw even though a matching
        // file exists.
        cancelled.Cancel();

        Assert.Throws<OperationCanceledException>(
            () => SearchService.Search(_root, SearchService.Parse("a"), cancelled.Token));
    }
}
