/*
 * Puts an app-lifetime icon in the notification area whose menu lists each open workspace form and
 * offers show, hide, new and quit actions through WorkspaceManager. The menu is rebuilt from
 * WorkspaceManager.Forms every time it opens, so it reflects current names, order, activity and
 * visibility. Every action runs through Safe, which logs exceptions rather than letting them
 * escape the event handler. Dispose hides the icon, then frees the icon, the menu and the owned
 * logo icon, once.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BentoBox;

/// <summary>
/// App-lifetime notification icon, registered once at startup. Its menu is the reliable surface for every window
/// state, including minimized BentoBoxes.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly WorkspaceManager _mgr;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    private readonly Icon? _ownedIcon;     // owned here, disposed with the tray icon
    private bool _disposed;

    public TrayIcon(WorkspaceManager mgr)
    {
        _mgr = mgr;
        // logo at the system's small icon size; the stock application icon when none is available
        _ownedIcon = AppLogo.IconAt(SystemInformation.SmallIconSize);
        // The check margin is what lets the active workstation show as Checked.
        _menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
        // The menu starts empty, and WinForms cancels Opening for an empty strip, so Cancel is
        // reset after filling it.
        _menu.Opening += (_, e) => { Rebuild(); e.Cancel = false; };
        _icon = new NotifyIcon
        {
            Icon = _ownedIcon ?? SystemIcons.Application, Text = "BentoBox", ContextMenuStrip = _menu, Visible = true,
        };
        // Only a left click shows the active form; a right click opens the menu through
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Safe(_mgr.ShowActiveFromTray); };
    }

    private static void Safe(Action a) { try { a(); } catch (Exception ex) { Log.Error(ex); } }

    private void Rebuild()
    {
        _menu.Items.Clear();
        var forms = WorkspaceManager.Forms.Where(f => !f.IsDisposed).OrderBy(f => f.OrderIndex).ToList();
        var active = _mgr.ActiveForm();
        _menu.Items.Add(new ToolStripMenuItem(forms.Count == 1 ? "BentoBox · 1 open" : $"BentoBox · {forms.Count} open") { Enabled = false });
        foreach (var form in forms)
        {
            // Names over 40 characters become 39 plus an ellipsis, and '&' is doubled so ToolStrip
            // does not read it as a mnemonic prefix.
            var item = new ToolStripMenuItem((form.WorkstationName.Length > 40 ? form.WorkstationName[..39] + "…" : form.WorkstationName).Replace("&", "&&"))
            {
                Checked = ReferenceEquals(form, active),
            };
            // Hidden forms are also labelled minimized.
            if (form.WindowState == FormWindowState.Minimized || !form.Visible) item.Text += "  (minimized)";
            item.Click += (_, _) => Safe(form.BringForward);
            _menu.Items.Add(item);
        }
        _menu.Items.Add(new ToolStripSeparator());
        // Does nothing when there is no active form to pass to NewWorkstation.
        _menu.Items.Add("New BentoBox", null, (_, _) => Safe(() => { var f = _mgr.ActiveForm(); if (f != null) _mgr.NewWorkstation(f); }));
        _menu.Items.Add("Show all", null, (_, _) => Safe(_mgr.ShowAll));
        _menu.Items.Add("Hide all", null, (_, _) => Safe(_mgr.HideAll));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Quit all", null, (_, _) => Safe(_mgr.QuitAll))
        { ToolTipText = "Gives back every docked app; every open BentoBox reopens next time" });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hiding first removes the icon from the notification area; a failure there is ignored so
        // disposal continues.
        try { _icon.Visible = false; } catch { }
        _icon.Dispose();
        _menu.Dispose();
        _ownedIcon?.Dispose();
    }
}
