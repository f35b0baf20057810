using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BentoBox;

internal sealed partial class BentoForm
{
    /// <summary>
    /// TopMost covers only this form; SyncTopmost carries the setting over to the docked windows
    /// and web hosts.
    /// </summary>
    private void SetAlwaysOnTop(bool on)
    {
        _settings.AlwaysOnTop = on; _settings.Save();
        TopMost = on;
        SyncTopmost();
        Trail.Add("always on top " + (on ? "on" : "off"));
    }

    // Docked windows and the web hosts follow the always-on-top setting; the ones made topmost here are
    // put back to not-topmost once they no longer should be.
    private void SyncTopmost()
    {
        // Without a handle there is nothing to order yet. _madeTopmost stays unchanged until a
        // later call.
        if (!IsHandleCreated)
        {
            return;
        }

        var want = new HashSet<nint>();
        if (_settings.AlwaysOnTop)
        {
            foreach (Slot s in _slots)
            {
                DockedWindow? dw = s.Docked;
                if (dw != null && dw.Alive)
                {
                    want.Add(dw.Hwnd);
                }
            }

            // Hidden hosts are included too, so a host that is shown later is already topmost.
            foreach (nint h in WebHostHandles(false))
            {
                want.Add(h);
            }
        }

        // The list is copied first because entries are removed from _madeTopmost inside the loop.
        foreach (nint h in _madeTopmost.Where(h => !want.Contains(h)).ToList())
        {
            // A closed window is skipped but still dropped from the record. RestackFlags keep
            // position and size, so the zeros are ignored.
            if (Native.IsWindow(h))
            {
                Native.SetWindowPos(h, Native.HWND_NOTOPMOST, 0, 0, 0, 0, RestackFlags);
            }

            _madeTopmost.Remove(h);
        }

        foreach (nint h in want)
        {
            if (!IsTopmost(h))
            {
                Native.SetWindowPos(h, Native.HWND_TOPMOST, 0, 0, 0, 0, RestackFlags);
            }

            // A window that was already topmost is recorded as well, so it is demoted to
            // not-topmost once it is no longer wanted.
            _madeTopmost.Add(h);
        }

        // Runs last so the docked stacking is applied after the topmost changes.
        StackDocked(_lastFocused);
    }

    private static bool IsTopmost(nint h) => (Native.GetWindowLong(h, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0L;

    /// <summary>
    /// By default only hosts that are visible and in a box that isn't hidden.
    /// </summary>
    private List<nint> WebHostHandles(bool visibleOnly = true) => _slots
        .Where(s =>
        {
            var h = s.Web?.Host;
            return h != null && !h.IsDisposed && h.IsHandleCreated && (!visibleOnly || (h.Visible && !s.Hidden));
        })
        .Select(s => s.Web!.Host.Handle)
        .ToList();

    /// <summary>
    /// The handlers capture the tab rather than its index, so the box and position are looked up
    /// when a command arrives.
    /// </summary>
    private void WireWebTabs(BoxTab tab, WebSlot ws)
    {
        // Keys from the page run on the UI thread, all but the address key.
        ws.KeyCommand += cmd =>
        {
            if (!IsDisposed && !_closing && cmd != "address")
            {
                BeginInvoke(() => OnWebKey(tab, cmd));
            }
        };
        ws.OpenInNewTab = (url, background) => OpenTabNextTo(tab, url, background);
    }

    private void OnWebKey(BoxTab tab, string cmd)
    {
        // The tab may have been closed before the posted command runs; the command is then
        // dropped.
        int bi = _slots.FindIndex(x => x.Tabs.Contains(tab));
        if (bi < 0)
        {
            return;
        }

        Slot s = _slots[bi];
        int ti = s.Tabs.IndexOf(tab);
        switch (cmd)
        {
            case "newtab":
                NewWebTab(bi, ti + 1, tab);
                return;
            case "close":
                CloseOrUndockTab(bi, ti);
                DoLayout();
                Invalidate();
                // Closing can remove the box or empty it, so the index is checked again before
                // focusing.
                if (bi < _slots.Count && _slots[bi].Occupied)
                {
                    FocusBox(bi);
                }

                return;
            case "next":
            case "prev":
                // Cycles within the box.
                if (s.Tabs.Count < 2)
                {
                    return;
                }

                ActivateTab(bi, WebKeys.Cycle(s.Tabs.ActiveIndex, s.Tabs.Count, cmd == "next"));
                FocusBox(bi);
                return;
            // Reopening goes through the manager's UndoCloseTab hotkey, so nothing happens without
            // a manager. Commands not listed here are ignored.
            case "reopen":
                WorkspaceManager.Current?.RunHotkey("UndoCloseTab");
                return;
        }
    }

    // Opens a link as a new tab right after its opener and the tabs it already opened. False when the box is full,
    // so the caller opens it some other way. "background" keeps the opener showing.
    private bool OpenTabNextTo(BoxTab opener, string url, bool background)
    {
        int bi = _slots.FindIndex(x => x.Tabs.Contains(opener));
        if (bi < 0 || _slots[bi].Tabs.Full)
        {
            if (bi >= 0)
            {
                ShowStatus("That box has 6 tabs: the link opened in the same tab.", 3000);
            }

            return false;
        }

        Slot s = _slots[bi];
        // The new tab goes after the opener and after the run of tabs it already opened. With the
        // opener at 0 and tabs 1 and 2 opened by it, it goes in at 3.
        int after = s.Tabs.IndexOf(opener) + 1;
        while (after < s.Tabs.Count && s.Tabs[after].Opener == opener)
        {
            after++;
        }

        BoxTab? tab = CreateWebSlot(bi, url, quiet: false, zoom: SiteZoom.For(_settings.SiteZoom, url, 1.0),
            at: after, activate: !background);
        // Creation can fail, and the caller then handles the link as it would for a full box.
        if (tab == null)
        {
            return false;
        }

        tab.Opener = opener;
        DoLayout();
        Invalidate();
        if (!background)
        {
            FocusBox(bi);
        }

        return true;
    }
}
