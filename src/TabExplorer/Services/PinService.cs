/*
 * Keeps a process-wide, observable list of pinned files and folders and mirrors it to a JSON file
 * under the user's roaming application-data folder. Load rebuilds Items from that file. Pin and
 * Unpin change Items, and then Persist writes the whole list back and raises Changed; Toggle picks
 * one of the two. Paths are compared after full-path normalization and without regard to case,
 * which keeps duplicates out on load and on pin. A Pin or Unpin made before Load makes Persist
 * overwrite the store with whatever Items holds at that moment.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TabExplorer.Services;

public static class PinService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Set only while Load rebuilds Items. Persist checks it, so a Pin or Unpin reached during that
    /// rebuild, such as from a CollectionChanged handler, writes nothing.
    /// </summary>
    private static bool _loading;

    /// <summary>
    /// Raises CollectionChanged for every Add, Remove and Clear, including the ones Load makes,
    /// while Changed fires only after Persist.
    /// </summary>
    public static ObservableCollection<PinnedItem> Items { get; } = new();

    /// <summary>
    /// Raised with a null sender after each Persist, even when the write failed; Load does not
    /// raise it.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Rebuilds Items from the store; any read or parse failure leaves the list empty or partly
    /// filled and is swallowed, and the unreadable store is moved aside to pins.json.bak where it can.
    /// </summary>
    public static void Load()
    {
        _loading = true;
        try
        {
            Items.Clear();
            var path = StorePath();
            if (!File.Exists(path))
                return;

            var items = JsonSerializer.Deserialize<List<PinnedItem>>(File.ReadAllText(path), JsonOptions);
            if (items == null)
                return;

            // Entries with a blank path are dropped, and an entry equal to an earlier one under
            // PathsEqual is skipped, so C:\Temp followed by c:\temp leaves one pin, the first.
            foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i.Path)))
            {
                if (!Items.Any(p => PathsEqual(p.Path, item.Path)))
                    Items.Add(item);
            }
        }
        catch
        {
            // Else the next Persist would overwrite the store, and every pin in it would be lost.
            try { File.Move(StorePath(), StorePath() + ".bak", overwrite: true); } catch { }
        }
        finally
        {
            _loading = false;
        }
    }

    public static bool IsPinned(string path) => Items.Any(p => PathsEqual(p.Path, path));

    public static void Pin(string path)
    {
        // Refuses blank paths, paths KnownFolders.IsSpecial flags and anything already pinned,
        // without writing or raising Changed.
        if (string.IsNullOrWhiteSpace(path) || KnownFolders.IsSpecial(path) || IsPinned(path))
            return;

        bool isDirectory;
        // A path that is neither an existing directory nor an existing file, or whose check
        // throws, is not pinned. The kind found here is stored and not rechecked later.
        try
        {
            isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path))
                return;
        }
        catch
        {
            return;
        }

        // Stored in full-path form, so a relative path is resolved against the current directory
        // at the moment of pinning.
        Items.Add(new PinnedItem { Path = Normalize(path), IsDirectory = isDirectory });
        Persist();
    }

    public static void Unpin(string path)
    {
        // Matches with PathsEqual, so the caller may pass any casing or a relative form of the
        // stored path.
        var item = Items.FirstOrDefault(p => PathsEqual(p.Path, path));
        if (item == null)
            return;
        Items.Remove(item);
        Persist();
    }

    public static void Toggle(string path)
    {
        if (IsPinned(path))
            Unpin(path);
        else
            Pin(path);
    }

    /// <summary>
    /// Writes the whole list and creates the folder if needed. Write errors are swallowed, so Items
    /// and the file can differ until the next successful write.
    /// </summary>
    private static void Persist()
    {
        if (_loading)
            return;

        try
        {
            var path = StorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(Items.ToList(), JsonOptions));
        }
        catch
        {
        }

        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static string StorePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TabExplorer", "pins.json");

    private static string Normalize(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Both sides are normalized on every call; a path that GetFullPath rejects is compared as
    /// given.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
}
