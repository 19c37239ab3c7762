/*
 * Exercises PinService against pins.json in the test config folder, with a fresh temporary
 * directory per test: pinning, refusals, toggling and loading back. PinService keeps static state,
 * so the constructor deletes the file and reloads so that each test starts with no pins.
 */
using TabExplorer.Services;

namespace TabExplorer.Tests;

public sealed class PinServiceTests : IDisposable
{
    private readonly string _pins = Path.Combine(TestConfig.AppFolder, "pins.json");
    private readonly string _dir = Directory.CreateTempSubdirectory("tabexplorer-pins-").FullName;

    public PinServiceTests()
    {
        File.Delete(_pins);
        PinService.Load();
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void PinnedFolderAndFileAreStoredAndReadBack()
    {
        var file = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(file, "x");

        PinService.Pin(_dir);
        PinService.Pin(file);

        // Pin writes pins.json at once, and reloading from it shows that the order and the
        // IsDirectory flags come from disk.
        Assert.True(File.Exists(_pins));
        PinService.Load();
        Assert.Collection(PinService.Items,
            folder => { Assert.Equal(_dir, folder.Path); Assert.True(folder.IsDirectory); },
            pinnedFile => { Assert.Equal(file, pinnedFile.Path); Assert.False(pinnedFile.IsDirectory); });
    }

    [Fact]
    public void SpecialBlankMissingAndPinnedPathsAreRefused()
    {
        PinService.Pin(_dir);

        // The sentinels are refused even where a folder of that name exists, as one may on Linux.
        var working = Environment.CurrentDirectory;
        // With _dir as the working directory, the sentinel strings read as relative paths name
        // folders that really exist.
        Environment.CurrentDirectory = _dir;
        try
        {
            foreach (var special in new[] { KnownFolders.ThisPC, KnownFolders.Pinned })
            {
                Directory.CreateDirectory(special);
                PinService.Pin(special);
            }
        }
        finally
        {
            Environment.CurrentDirectory = working;
        }
        // A blank path, a path that does not exist, a case-only variant of the pinned folder and a
        // relative spelling of it are all expected to be refused. Only the one pin is left.
        PinService.Pin("  ");
        PinService.Pin(Path.Combine(_dir, "missing"));
        PinService.Pin(_dir.ToUpperInvariant());
        PinService.Pin(Path.GetRelativePath(Environment.CurrentDirectory, _dir));

        Assert.Equal(_dir, Assert.Single(PinService.Items).Path);
    }

    [Fact]
    public void TogglePinsThenUnpins()
    {
        PinService.Toggle(_dir);
        Assert.True(PinService.IsPinned(_dir));

        PinService.Toggle(_dir);
        Assert.False(PinService.IsPinned(_dir));
        PinService.Load();
        Assert.Empty(PinService.Items);
    }

    [Fact]
    public void LoadDropsDuplicatesAndSurvivesAMalformedFile()
    {
        // Two entries differ only in case, and one has a blank path. Load is expected to keep the
        // first entry and drop the rest.
        File.WriteAllText(_pins, $$"""
            [ { "Path": "{{_dir}}", "IsDirectory": true },
              { "Path": "{{_dir.ToUpperInvariant()}}", "IsDirectory": true },
              { "Path": "", "IsDirectory": false } ]
            """);
        PinService.Load();
        Assert.Equal(_dir, Assert.Single(PinService.Items).Path);

        // Cut-off JSON must leave Items empty rather than throw.
        File.WriteAllText(_pins, "[ { \"Path\": ");
        PinService.Load();
        Assert.Empty(PinService.Items);
    }
}
