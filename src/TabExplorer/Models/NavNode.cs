/*
 * A bindable folder-tree node whose observable properties raise PropertyChanged for the tree view.
 * Placeholder and HasPlaceholder let one sentinel child stand in for children not yet enumerated,
 * and SetUsage fills size, capacity, percentage, text and bar colour together.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using TabExplorer.Helpers;

namespace TabExplorer.Models;

/// <summary>One node of the folder tree. Children are loaded lazily on first expand.</summary>
public sealed class NavNode : ObservableObject
{
    /// <summary>Sentinel child displayed before a node's children have been enumerated.</summary>
    public const string PlaceholderPath = "::placeholder";

    private ImageSource? _icon;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _showUsage;
    private double _usagePercent;
    private long _sizeBytes;
    private long _capacityBytes;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string Path { get => _path; set => Set(ref _path, value); }
    public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    /// <summary>
    /// IsDrive, IsFile, CanExpand and UsageScanned are plain properties and raise no change
    /// notification.
    /// </summary>
    public bool IsDrive { get; set; }
    public bool IsFile { get; set; }
    public bool CanExpand { get; set; } = true;
    public bool UsageScanned { get; set; }

    public long SizeBytes { get => _sizeBytes; set => Set(ref _sizeBytes, value); }

    public long CapacityBytes { get => _capacityBytes; set => Set(ref _capacityBytes, value); }

    public ObservableCollection<NavNode> Children { get; } = new();

    public bool ShowUsage { get => _showUsage; set => Set(ref _showUsage, value); }
    public double UsagePercent { get => _usagePercent; set => Set(ref _usagePercent, value); }

    private string _name = "";
    private string _path = "";

    private string _usageText = "";
    public string UsageText { get => _usageText; set => Set(ref _usageText, value); }

    private Brush _usageBrush = Blue;
    public Brush UsageBrush { get => _usageBrush; set => Set(ref _usageBrush, value); }

    private static readonly SolidColorBrush Blue   = Freeze("#0078D7");
    private static readonly SolidColorBrush Orange = Freeze("#EAA300");
    private static readonly SolidColorBrush Red    = Freeze("#C50F1F");

    public void SetUsage(long size, long capacity, string text, bool warnWhenFull)
    {
        SizeBytes     = size;
        CapacityBytes = capacity;
        // Computed in double, so 100 × size cannot overflow a long; capacity 0 gives 0 and size
        // above capacity clamps to 100. Example: 45 of 50 units is 90.
        UsagePercent  = capacity > 0 ? Math.Clamp(100.0 * size / capacity, 0, 100) : 0;
        UsageText     = text;
        ShowUsage     = true;
        // Reads the UsagePercent just set, so it has to stay after that line.
        UsageBrush    = BrushFor(UsagePercent, warnWhenFull);
    }

    /// <summary>
    /// True only for exactly one child whose path is the sentinel; any real child makes it false.
    /// </summary>
    public bool HasPlaceholder => Children.Count == 1 && Children[0].Path == PlaceholderPath;

    /// <summary>
    /// The sentinel has an empty name and is marked not expandable.
    /// </summary>
    public static NavNode Placeholder() => new() { Name = "", Path = PlaceholderPath, CanExpand = false };

    private static Brush BrushFor(double percent, bool warnWhenFull)
    {
        // Without warnWhenFull the bar stays blue at any level; with it, 90 and above is red and
        // 80 up to 90 orange.
        if (warnWhenFull && percent >= 90) return Red;
        if (warnWhenFull && percent >= 80) return Orange;
        return Blue;
    }

    private static SolidColorBrush Freeze(string hex)
    {
        var c = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        c.Freeze();
        return c;
    }
}
