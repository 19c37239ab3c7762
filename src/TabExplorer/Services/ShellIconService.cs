/*
 * Turns shell icon, type-name and display-name lookups for paths into WPF images and strings, with
 * results kept in process-wide caches. FromPath, ForItem and GetStock all go through Extract,
 * which calls SHGetFileInfo, converts the returned icon handle to a frozen bitmap and destroys the
 * handle. Icons share one dictionary, keyed by a size prefix plus a path or an extension, and by
 * the plain words folder and file for the stock icons; type names are cached per extension. Each
 * cache is read and written under its own lock, but the shell call runs outside it, so two threads
 * may both extract one entry and the later write wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TabExplorer.Services;

public static class ShellIconService
{
    /// <summary>
    /// Flag and attribute values passed to SHGetFileInfo. ShgfiLargeIcon is zero, so choosing the
    /// large size simply adds no bit.
    /// </summary>
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiSmallIcon = 0x1;
    private const uint ShgfiLargeIcon = 0x0;
    private const uint ShgfiTypeName = 0x400;
    private const uint ShgfiUseFileAttributes = 0x10;
    private const uint ShgfiDisplayName = 0x200;
    private const uint FileAttributeDirectory = 0x10;
    private const uint FileAttributeNormal = 0x80;

    /// <summary>
    /// Keys compare without case, so C:\A.TXT and c:\a.txt share one entry; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> IconCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> TypeCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The stock icons are built when the class is first used. Static initializers run in textual
    /// order, so the caches above already exist. A null here means the shell returned no icon.
    /// </summary>
    public static ImageSource? FolderSmall { get; } = GetStock("folder", isDirectory: true, small: true);
    public static ImageSource? FileSmall { get; } = GetStock("file", isDirectory: false, small: true);
    /// <summary>
    /// The first three characters of the Windows folder path give its drive root, for example
    /// C:\Windows gives C:\, and that root's icon is used for drives.
    /// </summary>
    public static ImageSource? DriveSmall { get; } = FromPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, 3), small: true);

    /// <summary>
    /// Looks up the real path with no attribute override, so the item must exist for the shell to
    /// answer. Failures return null and are not cached, so they are retried on the next call.
    /// </summary>
    public static ImageSource? FromPath(string path, bool small = true)
    {
        var key = CacheKey(path, small);
        lock (IconCache)
        {
            if (IconCache.TryGetValue(key, out var cached))
                return cached;
        }

        var result = Extract(path, small, false, false, out _);
        if (result == null)
            return null;

        lock (IconCache)
            IconCache[key] = result;
        return result;
    }

    public static ImageSource? ForItem(string path, bool isDirectory, bool small = true)
    {
        var ext = isDirectory ? "dir" : Path.GetExtension(path);
        // Directories, .exe, .lnk, .ico and .url files, and extensionless files each get an entry
        // keyed by path. Every other file shares one entry per extension, so a.pdf and b.pdf at
        // small size both use s:.pdf.
        var indiv = isDirectory || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".ico", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".url", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrEmpty(ext);
        var key = indiv ? CacheKey(path, small) : (small ? "s:" : "l:") + ext;

        lock (IconCache)
        {
            if (IconCache.TryGetValue(key, out var cached))
                return cached;
        }

        // For a shared-extension file that does not exist, the shell is asked by extension alone
        // with normal-file attributes. Per-path items are always looked up as real paths.
        var useAttr = !indiv && !File.Exists(path);
        var result = Extract(path, small, useAttr, isDirectory, out _);
        // On failure the stock folder or file icon is returned but not cached, so the next call
        // tries the shell again.
        if (result == null)
            return isDirectory ? FolderSmall : FileSmall;

        lock (IconCache)
            IconCache[key] = result;
        return result;
    }

    /// <summary>
    /// Directories and extensionless files get fixed names without a shell call. Other names are
    /// cached by extension; when the shell gives no name, one is built from the extension (.xyz
    /// gives XYZ File) and cached as well.
    /// </summary>
    public static string TypeName(string path, bool isDirectory)
    {
        if (isDirectory)
            return "File folder";

        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return "File";

        lock (TypeCache)
        {
            if (TypeCache.TryGetValue(ext, out var cached))
                return cached;
        }

        // Only the type name is used here; the icon Extract also returns is dropped.
        Extract(path, small: true, useFileAttributes: !File.Exists(path), isDirectory: false, out var typeName);
        if (string.IsNullOrWhiteSpace(typeName))
            typeName = ext.TrimStart('.').ToUpperInvariant() + " File";

        lock (TypeCache)
            TypeCache[ext] = typeName;
        return typeName;
    }

    /// <summary>
    /// Asks the shell for the display name without caching it. When the call fails or returns a
    /// blank name, it falls back to the last path segment, so D:\Photos\ gives Photos.
    /// </summary>
    public static string DisplayName(string path)
    {
        var sfi = new ShFileInfo();
        if (SHGetFileInfo(path, 0, ref sfi, (uint)Marshal.SizeOf<ShFileInfo>(), ShgfiDisplayName) != IntPtr.Zero)
        {
            if (!string.IsNullOrWhiteSpace(sfi.szDisplayName))
                return sfi.szDisplayName;
        }

        return Path.GetFileName(path.TrimEnd('\\'));
    }

    /// <summary>
    /// Builds a generic icon from attributes alone: the Windows folder path marked as a directory,
    /// or a .txt name marked as a normal file. The cache key lacks a size prefix, which holds
    /// because both callers pass small: true.
    /// </summary>
    private static ImageSource? GetStock(string key, bool isDirectory, bool small)
    {
        lock (IconCache)
        {
            if (IconCache.TryGetValue(key, out var cached))
                return cached;
        }

        var sample = isDirectory ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : "dummy.txt";
        var result = Extract(sample, small, useFileAttributes: true, isDirectory: isDirectory, out _);
        if (result == null)
            return null;

        lock (IconCache)
            IconCache[key] = result;
        return result;
    }

    private static string CacheKey(string path, bool small) => (small ? "s:" : "l:") + path;

    /// <summary>
    /// Always asks for the icon and the type name together. Returns null when the call fails or
    /// yields no icon handle, and in that case typeName stays empty. Freezing makes the bitmap
    /// usable from any thread, and the finally destroys the handle whether or not conversion
    /// succeeded.
    /// </summary>
    private static ImageSource? Extract(string path, bool small, bool useFileAttributes, bool isDirectory, out string typeName)
    {
        typeName = "";
        var sfi = new ShFileInfo();
        var flags = ShgfiIcon | ShgfiTypeName | (small ? ShgfiSmallIcon : ShgfiLargeIcon);
        uint attributes = 0;
        if (useFileAttributes)
        {
            flags |= ShgfiUseFileAttributes;
            attributes = isDirectory ? FileAttributeDirectory : FileAttributeNormal;
        }
        if (SHGetFileInfo(path, attributes, ref sfi, (uint)Marshal.SizeOf<ShFileInfo>(), flags) == IntPtr.Zero || sfi.hIcon == IntPtr.Zero)
            return null;

        typeName = sfi.szTypeName ?? "";
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(sfi.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
        finally
        {
            DestroyIcon(sfi.hIcon);
        }
    }

    /// <summary>
    /// Mirrors the native SHFILEINFO layout, with fixed string buffers of 260 and 80 characters.
    /// Its CharSet must match the one on SHGetFileInfo so both sides agree on character width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref ShFileInfo psfi,
        uint cbFileInfo,
        uint uFlags);

    /// <summary>
    /// Frees the icon handle SHGetFileInfo hands back; Extract calls it once per handle.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
