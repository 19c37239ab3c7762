/*
 * Runs shell actions on files and folders for the rest of the app. Paths are launched through the
 * shell, the Open With and Properties dialogs, and PowerShell or cmd windows started in a folder.
 * Recycle, delete, copy, move and rename all go through ShellOp, which packs the paths into
 * SHFileOperation's double-null-terminated lists and counts a call as successful only when it
 * returned 0 and the user cancelled nothing. The clipboard methods write and read the same two
 * formats Explorer uses, a file-drop list plus "Preferred DropEffect", so PasteInto can turn a cut
 * into a move and a copy into a copy.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDropEffects = System.Windows.DragDropEffects;

namespace TabExplorer.Services;

public static class FileOperationService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOp lpFileOp);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern bool ShellExecuteEx(ref ShellExecuteInfo lpExecInfo);

    /// <summary>
    /// SHFileOperation's wFunc codes for move, copy, delete and rename.
    /// </summary>
    private const int FoDelete = 0x0003;
    private const int FoCopy = 0x0002;
    private const int FoMove = 0x0001;
    private const int FoRename = 0x0004;

    /// <summary>
    /// AllowUndo sends deletes to the Recycle Bin and makes the other operations undoable;
    /// NoConfirmMkdir creates a missing destination folder without asking; WantNukeWarning asks
    /// before a delete that can't go to the Recycle Bin.
    /// </summary>
    private const short FofAllowUndo = 0x0040;
    private const short FofNoConfirmMkdir = 0x0200;
    private const short FofWantNukeWarning = 0x4000;
    private const short FofSilent = 0x0004;
    private const short FofNoErrorUi = 0x0400;

    public static void Open(string path)
    {
        // UseShellExecute hands the path to the shell, which opens folders in Explorer
        // and files in their associated app - the same as double-clicking them.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// The shell's own "pick an app" dialog.
    /// </summary>
    public static void OpenWith(string path)
    {
        // OpenAs_RunDLL takes the path as the rest of its command line.
        Process.Start(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = $"shell32.dll,OpenAs_RunDLL {path}",
            UseShellExecute = false
        });
    }

    public static void ShowProperties(string path)
    {
        // cbSize must equal the marshalled struct size. The 0x0C mask lets the "properties" verb
        // run through the item's shell context menu, and nShow 5 shows the window normally.
        var info = new ShellExecuteInfo
        {
            cbSize = Marshal.SizeOf<ShellExecuteInfo>(),
            lpVerb = "properties",
            lpFile = path,
            nShow = 5,
            fMask = 0x0000000C
        };

        ShellExecuteEx(ref info);
    }

    public static void OpenInPowerShell(string folder)
    {
        // Single quotes are doubled so the folder stays inside PowerShell's single-quoted literal:
        // Bob's becomes 'Bob''s'.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoExit -Command Set-Location -LiteralPath '{folder.Replace("'", "''")}'",
            WorkingDirectory = folder,
            UseShellExecute = true
        });
    }

    public static void OpenInCmd(string folder)
    {
        // /k keeps the window open after the command, and /d lets cd switch drives as well as
        // folders.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/k cd /d \"{folder}\"",
            WorkingDirectory = folder,
            UseShellExecute = true
        });
    }

    // ---- Shell operations for files ------------------------------------------------

    public static bool Recycle(IEnumerable<string> paths) => ShellOp(FoDelete, paths, null, (short)(FofAllowUndo | FofWantNukeWarning));

    /// <summary>
    /// Without FofAllowUndo the shell deletes outright instead of recycling.
    /// </summary>
    public static bool DeletePermanent(IEnumerable<string> paths) => ShellOp(FoDelete, paths, null, FofWantNukeWarning);

    public static bool CopyTo(IEnumerable<string> sources, string destinationFolder) => ShellOp(FoCopy, sources, destinationFolder, (short)(FofAllowUndo | FofNoConfirmMkdir));

    public static bool MoveTo(IEnumerable<string> sources, string destinationFolder) => ShellOp(FoMove, sources, destinationFolder, (short)(FofAllowUndo | FofNoConfirmMkdir));

    /// <summary>
    /// FO_RENAME wants the full new path in pTo, so the name is joined to the old parent:
    /// C:\a\x.txt with y.txt becomes C:\a\y.txt.
    /// </summary>
    public static bool Rename(string path, string newName)
    {
        var parent = Path.GetDirectoryName(path) ?? "";
        var dest = Path.Combine(parent, newName);
        return ShellOp(FoRename, new[] { path }, dest, FofAllowUndo);
    }

    public static string CreateFolder(string parent)
    {
        // Mirrors Explorer - "New folder", then "New folder (2)", "(3)" and so
        // on until something free turns up.
        var name = "New folder";
        var path = Path.Combine(parent, name);
        var n = 2;

        // Files are checked as well, because a file with the candidate name would block the
        // folder. If "New folder" and "New folder (2)" both exist, the loop ends at "New folder
        // (3)".
        while (Directory.Exists(path) || File.Exists(path))
        {
            name = $"New folder ({n})";
            path = Path.Combine(parent, name);
            n++;
        }

        Directory.CreateDirectory(path);
        return path;
    }

    // ---- Clipboard -------------------------------------------------------------------

    /// <summary>
    /// Puts files on the clipboard Explorer-style: a file-drop list plus the drop effect, so either
    /// side can paste or move.
    /// </summary>
    public static void CopyToClipboard(IEnumerable<string> paths, bool cut)
    {
        var list = new StringCollection();
        foreach (var p in paths)
            list.Add(p);

        var data = new WpfDataObject();
        data.SetFileDropList(list);

        var effect = cut
            ? (int)WpfDragDropEffects.Move
            : (int)WpfDragDropEffects.Copy;

        // The effect is stored as a 4-byte integer (Copy = 1, Move = 2), which paste targets read
        // to tell a cut from a copy.
        data.SetData("Preferred DropEffect",
            new MemoryStream(BitConverter.GetBytes(effect)));

        // copy: true leaves the data on the clipboard after this process exits.
        WpfClipboard.SetDataObject(data, copy: true);
    }

    public static (List<string> paths, bool cut) GetClipboardFiles()
    {
        if (!WpfClipboard.ContainsFileDropList())
            return (new List<string>(), false);

        var paths = WpfClipboard.GetFileDropList().Cast<string>()
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();

        var cut = false;
        if (WpfClipboard.GetData("Preferred DropEffect") is MemoryStream ms)
        {
            var bytes = ms.ToArray();
            // Fewer than 4 bytes, or no effect at all, leaves cut false, so the paste copies.
            if (bytes.Length >= 4)
                cut = (BitConverter.ToInt32(bytes, 0) & (int)WpfDragDropEffects.Move) != 0;
        }

        return (paths, cut);
    }

    public static bool PasteInto(string destinationFolder)
    {
        var (paths, cut) = GetClipboardFiles();
        if (paths.Count == 0)
            return false;

        return cut
            ? MoveTo(paths, destinationFolder)
            : CopyTo(paths, destinationFolder);
    }

    public static bool CanPaste => WpfClipboard.ContainsFileDropList();

    private static bool ShellOp(int func, IEnumerable<string> sources, string? dest, short flags)
    {
        // Paths are separated by nulls and the list ends with an empty entry: ["a", "b"] becomes
        // "a\0b\0\0".
        var from = string.Join("\0", sources) + "\0\0";
        // Delete passes no destination, so pTo stays null.
        var to = dest != null ? dest + "\0\0" : null;

        var op = new ShFileOp
        {
            hwnd = IntPtr.Zero,
            wFunc = func,
            pFrom = from,
            pTo = to,
            fFlags = flags
        };

        var result = SHFileOperation(ref op);
        // fAnyOperationsAborted is set when the user cancels a dialog, which counts as failure
        // even when the call returned 0.
        return result == 0 && !op.fAnyOperationsAborted;
    }

    /// <summary>
    /// Fields follow the native SHFILEOPSTRUCTW order; fFlags is a 16-bit WORD, which is why the
    /// flags are shorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public nint hwnd;
        public int wFunc;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pFrom;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pTo;

        public short fFlags;

        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;

        public nint hNameMappings;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszProgressTitle;
    }

    /// <summary>
    /// Field order follows the native SHELLEXECUTEINFO struct, which the shell checks against
    /// cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct ShellExecuteInfo
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string? lpVerb;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpFile;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string? lpParameters;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string? lpDirectory;
        public int nShow;
        public nint hInstApp;
        public nint lpIDList;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string? lpClass;
        public nint hkeyClass;
        public uint dwHotKey;
        public nint hIcon;
        public nint hProcess;
    }
}
