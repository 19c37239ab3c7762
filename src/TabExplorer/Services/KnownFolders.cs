namespace TabExplorer.Services;

/// <summary>The app's special locations: pages that are no folder on disk.</summary>
public static class KnownFolders
{
    /// <summary>The page of ready drives.</summary>
    public const string ThisPC = "::ThisPC";

    /// <summary>The page of pinned files and folders.</summary>
    public const string Pinned = "::Pinned";

    /// <summary>True for exactly the two sentinel paths, compared as written; any real path is false.</summary>
    public static bool IsSpecial(string path) => path == ThisPC || path == Pinned;
}
