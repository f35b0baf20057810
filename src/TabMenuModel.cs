/*
 * Builds the ordered menu item ids for a tab from its kind, the box's tab count, and whether the
 * box is full or a box can be added.
 */
namespace BentoBox;

/// <summary>Which right-click menu items are offered for a tab (display order).</summary>
static class TabMenuModel
{
    public const string Close = "close", CloseOthers = "others", Duplicate = "duplicate",
        PopOut = "popout", Reload = "reload", CopyUrl = "copyurl", EditAddress = "address",
        Relaunch = "relaunch", BoxMenu = "box", SmartLoading = "smart";

    public static List<string> Items(string kind, int tabCount, bool boxFull, bool canAddBox)
    {
        var items = new List<string> { Close };
        if (tabCount > 1) items.Add(CloseOthers);
        if (kind == "web")
        {
            if (!boxFull) items.Add(Duplicate);
            items.Add(Reload); items.Add(CopyUrl); items.Add(EditAddress);
        }
        if (kind == "pending") items.Add(Relaunch);
        if (kind == "web" || kind == "chrome") items.Add(SmartLoading);
        // Pop-out needs room for a new box and a tab left behind: tabCount 2 qualifies, 1 does
        // not.
        if (canAddBox && tabCount > 1) items.Add(PopOut);
        items.Add(BoxMenu);
        return items;
    }
}
