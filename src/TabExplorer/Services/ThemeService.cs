/*
 * Switches the app between a dark and a light palette by writing solid-color brushes into the
 * application resource dictionary under fixed keys. Apply records the choice in IsDark and then
 * sets the same 21 keys in either branch, so no brush from the other palette is left behind. Set
 * either recolors a brush that is already there or replaces the entry with a new frozen brush.
 */
using System.Windows;
using System.Windows.Media;

namespace TabExplorer.Services;

public static class ThemeService
{
    /// <summary>
    /// Updated even when no application resources exist, so it reflects the last requested theme
    /// rather than what is necessarily shown.
    /// </summary>
    public static bool IsDark { get; private set; }

    public static void Apply(bool dark)
    {
        IsDark = dark;
        // Without a running Application there is nothing to write to; a later call to Apply is
        // what brings the brushes in line.
        if (Application.Current?.Resources == null)
            return;

        if (dark)
        {
            Set("ChromeBrush", "#2B2B2B");
            Set("TabStripBrush", "#2B2B2B");
            Set("ContentBrush", "#1F1F1F");
            Set("PaneBrush", "#252525");
            Set("HeaderBrush", "#2B2B2B");
            Set("SearchBrush", "#323232");
            Set("BorderBrushKey", "#3F3F3F");
            Set("SoftBorderBrush", "#3A3A3A");
            Set("HoverBrush", "#3A3A3A");
            Set("SelectedBrush", "#264F78");
            Set("SelectedBorderBrush", "#3A6EA5");
            Set("AccentBrush", "#60CDFF");
            Set("TextBrush", "#F3F3F3");
            Set("MutedBrush", "#A0A0A0");
            Set("GlyphBrush", "#D0D0D0");
            Set("DangerBrush", "#E81123");
            Set("SeparatorBrush", "#3F3F3F");
            Set("TabActiveBrush", "#1F1F1F");
            Set("TabInactiveBrush", "#3A3A3A");
            Set("CaptionHoverBrush", "#3A3A3A");
            Set("UsageTrackBrush", "#444444");
        }
        else
        {
            Set("ChromeBrush", "#F0F0F0");
            Set("TabStripBrush", "#E6E6E6");
            Set("ContentBrush", "#FFFFFF");
            Set("PaneBrush", "#F7F7F7");
            Set("HeaderBrush", "#F7F7F7");
            Set("SearchBrush", "#FFFFFF");
            Set("BorderBrushKey", "#D4D4D4");
            Set("SoftBorderBrush", "#E5E5E5");
            Set("HoverBrush", "#E5F3FF");
            Set("SelectedBrush", "#CCE8FF");
            Set("SelectedBorderBrush", "#99D1FF");
            Set("AccentBrush", "#0078D7");
            Set("TextBrush", "#1A1A1A");
            Set("MutedBrush", "#666666");
            Set("GlyphBrush", "#333333");
            Set("DangerBrush", "#E81123");
            Set("SeparatorBrush", "#E0E0E0");
            Set("TabActiveBrush", "#FFFFFF");
            Set("TabInactiveBrush", "#DCDCDC");
            Set("CaptionHoverBrush", "#E5E5E5");
            Set("UsageTrackBrush", "#DDDDDD");
        }
    }

    /// <summary>
    /// An unfrozen SolidColorBrush already under the key is recolored in place, so every element
    /// holding that object repaints. Otherwise a new frozen brush replaces the entry, which dynamic
    /// lookups of the key pick up. Brushes created here are frozen, so the next Apply replaces them
    /// instead of recoloring them.
    /// </summary>
    private static void Set(string key, string hex)
    {
        if (Application.Current.Resources[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            // Hex strings such as #2B2B2B are read as RGB with full opacity.
            existing.Color = ((SolidColorBrush)new BrushConverter().ConvertFrom(hex)!).Color;
            return;
        }

        var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }
}
