using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TabExplorer.Controls;

/// <summary>
/// A WrapPanel that always measures against the <b>viewport's</b> width instead of its own.
///
/// <b>Why.</b> WrapPanel wraps at whatever width it is handed, and inside a ScrollViewer
/// that can be infinite horizontally. So it never wraps and every item lands on one row;
/// the way out is to measure against the ScrollViewer's own viewport.
/// </summary>
public sealed class ViewportWrapPanel : WrapPanel
{
    private ScrollViewer? _viewer;
    private bool _hooked;

    public ViewportWrapPanel()
    {
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the panel is re-attached; the flag stops a second
        // SizeChanged handler from being added.
        if (_hooked) return;

        _viewer = FindScrollViewer();
        // Left unhooked, so the next Loaded tries again.
        if (_viewer is null) return;

        // Re-measure when the viewport changes — a window resize, or the scrollbar
        // appearing once enough rows exist that the column count shrinks.
        _viewer.SizeChanged += (_, _) => InvalidateMeasure();
        _hooked = true;

        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        double vw = ViewportWidth();
        if (vw > 0)
        {
            // Zero means no viewport is known yet, so the given constraint is used as is.
            constraint = new Size(vw, constraint.Height);
        }
        return base.MeasureOverride(constraint);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double vw = ViewportWidth();
        if (vw > 0)
        {
            // Arrange uses the same width as measure so rows land where they were measured.
            finalSize = new Size(vw, finalSize.Height);
        }
        return base.ArrangeOverride(finalSize);
    }

    private double ViewportWidth()
    {
        // 4px of slack: measuring to the exact pixel lets a card wrap from
        // floating-point rounding.
        ScrollViewer? sv = _viewer ?? FindScrollViewer();
        return sv is not null && sv.ViewportWidth > 0
            ? Math.Max(0, sv.ViewportWidth - 4)
            : 0;
    }

    private ScrollViewer? FindScrollViewer()
    {
        DependencyObject? node = this;
        while (node is not null)
        {
            // The nearest ancestor wins; inside a ListView that is the list's own ScrollViewer.
            if (node is ScrollViewer sv) return sv;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }
}
