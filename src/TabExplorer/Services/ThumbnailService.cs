/*
 * Produces shell thumbnails for files and folders as frozen WPF images without blocking callers.
 * TryGetAsync answers from the cache or queues a job. A single background STA thread, started by
 * the static constructor, takes jobs in order, asks the shell item's image factory for a bitmap
 * and completes the job's task. Results are cached by path and pixel size in a bounded dictionary
 * that both sides share.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TabExplorer.Services;

public static class ThumbnailService
{
    /// <summary>
    /// One queued request. Completion holds the task handed back to the caller, which is finished
    /// by the worker thread or by cancellation.
    /// </summary>
    private sealed record Job(string Path, int PixelSize, TaskCompletionSource<ImageSource?> Completion);

    private const int SiigbfResizeToFit = 0x00;
    private const int SiigbfBiggerSizeOk = 0x01;
    private const int SiigbfThumbnailOnly = 0x08;
    /// <summary>
    /// Same GUID as on IShellItemImageFactory below, so SHCreateItemFromParsingName returns that
    /// interface.
    /// </summary>
    private static readonly Guid ImageFactoryIid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <summary>
    /// Keys look like C:\a.jpg|96 and compare without case, so each size of the same file is cached
    /// separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly BlockingCollection<Job> Jobs = new();

    /// <summary>
    /// The worker is a background thread, so it does not keep the process alive. It runs in a
    /// single-threaded apartment for the shell COM calls it makes.
    /// </summary>
    static ThumbnailService()
    {
        var thread = new Thread(ProcessJobs)
        {
            IsBackground = true,
            Name = "TabExplorer.Thumbnails"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string pszPath,
        IntPtr pbc,
        ref Guid riid,
        out IShellItemImageFactory ppv);

    public static Task<ImageSource?> TryGetAsync(string path, int pixelSize, CancellationToken token)
    {
        var key = path + "|" + pixelSize;
        if (Cache.TryGetValue(key, out var cached))
            return Task.FromResult<ImageSource?>(cached);

        // RunContinuationsAsynchronously keeps the caller's continuations off the worker thread,
        // so they cannot stall the queue.
        var tcs = new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation only marks the task as canceled. The job stays queued, and the worker skips
        // it once it sees the task already completed.
        if (token.CanBeCanceled)
            token.Register(() => tcs.TrySetCanceled(token));

        Jobs.Add(new Job(path, pixelSize, tcs));
        return tcs.Task;
    }

    private static void ProcessJobs()
    {
        // Blocks while the queue is empty and handles jobs one at a time, in the order they were
        // added.
        foreach (var job in Jobs.GetConsumingEnumerable())
        {
            if (job.Completion.Task.IsCompleted)
                continue;
            try
            {
                job.Completion.TrySetResult(TryGet(job.Path, job.PixelSize));
            }
            catch (Exception ex)
            {
                job.Completion.TrySetException(ex);
            }
        }
    }

    private static ImageSource? TryGet(string path, int pixelSize)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var key = path + "|" + pixelSize;
        // Checked again because an earlier job for the same path and size may have filled the
        // cache after this one was queued.
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        try
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return null;
        }
        catch
        {
            return null;
        }

        var iid = ImageFactoryIid;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) != 0 || factory == null)
            return null;

        try
        {
            var size = new NativeSize { cx = pixelSize, cy = pixelSize };
            // ThumbnailOnly makes the call fail instead of falling back to an icon, so items
            // without a thumbnail yield null. BiggerSizeOk lets the returned bitmap exceed the
            // requested size.
            if (factory.GetImage(size, SiigbfBiggerSizeOk | SiigbfThumbnailOnly, out var hbitmap) != 0 || hbitmap == IntPtr.Zero)
                return null;

            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();

                // Trimmed before adding, so the dictionary holds at most 500 entries.
                TrimCache();
                Cache[key] = source;
                return source;
            }
            finally
            {
                // The GDI bitmap handle is freed whether or not conversion succeeded.
                DeleteObject(hbitmap);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // Releases the factory on every path once it has been created, including the early
            // null return.
            Marshal.ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// Once 500 entries are reached, removes the first 200 keys in enumeration order, which for
    /// this dictionary is not insertion order, so the dropped thumbnails need not be the oldest.
    /// For example, 500 entries become 300 before the new one is added.
    /// </summary>
    private static void TrimCache()
    {
        if (Cache.Count < 500)
            return;
        foreach (var key in Cache.Keys.Take(200).ToList())
            Cache.TryRemove(key, out _);
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// Laid out like the native SIZE struct, width then height, and passed by value to GetImage.
    /// </summary>
    private struct NativeSize
    {
        public int cx;
        public int cy;
    }

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
