namespace TabExplorer.Models;

/// <summary>The view modes of the file view.</summary>
public enum ExplorerViewMode
{
    /// <summary>
    /// Details is first, so it is the value of an unset ExplorerViewMode.
    /// </summary>
    Details,      // 详细信息 — the sortable column list
    Thumbnails,
    LargeIcons,   // 大图标
    SmallIcons,   // 小图标
    List          // 列表
}
