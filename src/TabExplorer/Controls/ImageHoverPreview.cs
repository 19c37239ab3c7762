/*
 * Shows a delayed, enlarged preview of the image file under the mouse in a ListView. OnMove finds
 * the hovered FileItem and, for an existing image file, records it as pending and restarts a 380
 * ms timer; any other row, a drag, a click, a scroll or leaving the list calls Hide. When the
 * timer fires, ShowAsync decodes the pending file and opens the popup, and Place keeps the popup
 * beside the cursor. _pendingPath and _shownPath decide whether a move restarts the wait or only
 * repositions.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TabExplorer.Models;

namespace TabExplorer.Controls;

/// <summary>
/// A larger image shown when you hover over an image file in a list.
///
/// Transparent to input so it never steals the hover it was triggered by, and it hides
/// on any gesture that would land elsewhere (drag, scroll, button click).
/// </summary>
public sealed class ImageHoverPreview : IDisposable
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which keeps the leading dot; a name
    /// with no extension gives an empty string and never matches.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".ico", ".wdp",
    };

    private readonly Popup _popup;
    private readonly Image _image;
    private readonly TextBlock _caption;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Not cleared after a successful show, so it then equals _shownPath until Hide clears both.
    /// </summary>
    private string? _pendingPath;
    private string? _shownPath;

    public ImageHoverPreview()
    {
        _image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxWidth = 560,
            MaxHeight = 400,
        };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        _caption = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };

        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0xC0, 0xC0)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(2),
            Effect = new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 2,
                Opacity = 0.28,
                Color = Colors.Black,
            },
            Child = new StackPanel
            {
                Children = { _image, _caption },
            },
        };

        // With Absolute placement the offsets set in Place are screen coordinates.
        _popup = new Popup
        {
            AllowsTransparency = true,
            Placement = PlacementMode.Absolute,
            IsHitTestVisible = false,
            Child = border,
            StaysOpen = true,
        };

        // Debounce: a slow deliberate hover is the trigger, not flying across a row.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
        _timer.Tick += async (_, _) =>
        {
            // Stopped first so each wait fires once; OnMove restarts it for the next new path.
            _timer.Stop();
            if (_pendingPath is not null) await ShowAsync(_pendingPath);
        };
    }

    public static bool IsImagePath(string path) => Extensions.Contains(Path.GetExtension(path));

    public void Attach(ListView list)
    {
        list.MouseMove += OnMove;
        list.MouseLeave += (_, _) => Hide();

        // PreviewMouseDown tunnels, so the preview closes before the list handles any button
        // press.
        list.PreviewMouseDown += (_, _) => Hide();
        // The final true also catches ScrollChanged already marked handled by an inner handler.
        list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Hide()), true);
    }

    public void Hide()
    {
        _timer.Stop();
        _pendingPath = null;
        _shownPath = null;
        _popup.IsOpen = false;
        // Dropping the source releases the decoded bitmap while closed.
        _image.Source = null;
    }

    public void Dispose()
    {
        Hide();
        _timer.Stop();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        // A drag owns this gesture.
        if (e.LeftButton == MouseButtonState.Pressed) { Hide(); return; }

        if (sender is not ListView list) return;

        FileItem? item = HitItem(list, e);
        if (item is null || item.IsDirectory || !IsImagePath(item.FullPath) || !File.Exists(item.FullPath))
        {
            Hide();
            return;
        }

        // Moving within the row already pending or shown only repositions, so small motions
        // neither restart the wait nor reload the image.
        if (string.Equals(item.FullPath, _shownPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.FullPath, _pendingPath, StringComparison.OrdinalIgnoreCase))
        {
            Place(list, e);
            return;
        }

        _pendingPath = item.FullPath;
        _timer.Stop();
        _timer.Start();
        Place(list, e);
    }

    private Task ShowAsync(string path)
    {
        BitmapSource? bitmap = null;
        string caption = Path.GetFileName(path);

        // Decode at a downsample cap — a camera JPEG is tens of MB of pixels on screen.
        try
        {
            bitmap = Load(path);
            if (bitmap is not null)
            {
                caption = $"{Path.GetFileName(path)}  ·  {bitmap.PixelWidth} × {bitmap.PixelHeight}";
            }
        }
        catch
        {
            // Any load or decode error is swallowed; a null bitmap leaves the popup as it was.
            bitmap = null;
        }

        // Shows only if this path is still the pending one.
        if (!string.Equals(path, _pendingPath, StringComparison.OrdinalIgnoreCase) || bitmap is null)
        {
            return Task.CompletedTask;
        }

        _shownPath = path;
        _image.Source = bitmap;
        _caption.Text = caption;
        _popup.IsOpen = true;
        return Task.CompletedTask;
    }

    private static BitmapSource Load(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        // OnLoad reads the whole file during EndInit, so no file handle stays open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.DecodePixelWidth = 560; // height keeps the aspect ratio
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void Place(ListView list, MouseEventArgs e)
    {
        Point cursor = list.PointToScreen(e.GetPosition(list));
        Rect area = SystemParameters.WorkArea;

        // Beside the cursor, flipping to the left near the right edge and upwards near
        // the bottom. The clamp keeps the preview inside the work area.
        double x = cursor.X + 18;
        double y = cursor.Y + 18;
        // 580 × 440 covers the 560 × 400 image cap plus padding and caption. Example: cursor X
        // 1800 with the work area ending at 1920 gives 1818, and 1818 + 580 passes the edge, so x
        // becomes 1800 − 588 = 1212.
        if (x + 580 > area.Right) x = cursor.X - 580 - 8;
        if (y + 440 > area.Bottom) y = cursor.Y - 440 - 8;

        // Only the left and top edges are clamped, 8 px inside the work area.
        _popup.HorizontalOffset = Math.Max(area.Left + 8, x);
        _popup.VerticalOffset = Math.Max(area.Top + 8, y);
    }

    private static FileItem? HitItem(ListView list, MouseEventArgs e)
    {
        // The hit is usually an element inside a cell; walking up the visual tree reaches the
        // ListViewItem holding the row's FileItem, or gives null over headers or empty space.
        DependencyObject? hit = list.InputHitTest(e.GetPosition(list)) as DependencyObject;
        while (hit is not null)
        {
            if (hit is ListViewItem lvi && lvi.DataContext is FileItem fi) return fi;
            hit = VisualTreeHelper.GetParent(hit);
        }
        return null;
    }
}
