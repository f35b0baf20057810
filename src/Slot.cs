using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BentoBox;

/// <summary>
/// One pane: its chrome rectangles, its tabs, and any tabs pending restore.
/// </summary>
sealed class Slot
{
    public int Index, BoxId;
    public Rectangle CloseBtn, Bounds, Header, Eject, Content, ZoomBtn;
    public bool Hidden;
    public Rectangle BackBtn, FwdBtn, ReloadBtn, AddBtn, TitleArea, LockIcon, RelaunchBtn;   // chrome buttons
    public readonly List<Rectangle> TabPills = [], TabCloses = [];
    public readonly TabList<BoxTab> Tabs = new();
    /// <summary>
    /// These three are null when the pane has no active tab.
    /// </summary>
    public BoxTab? ActiveTab => Tabs.Active;
    public DockedWindow? Docked => Tabs.Active?.Docked; // docked app window of the active tab
    public WebSlot? Web => Tabs.Active?.Web;            // browser tab (WebView2) of the active tab
    /// <summary>
    /// Occupied means at least one tab.
    /// </summary>
    public bool Occupied => !Tabs.Empty;

    // Session restore: the tabs to re-open when this box mounts, and which one is active.
    public List<TabState>? RestoreTabs;
    /// <summary>
    /// Index of the active tab within RestoreTabs.
    /// </summary>
    public int RestoreActive;

    /// <summary>How an alert names the box, as "box 2".</summary>
    public override string ToString() => $"box {Index + 1}";
}
