using System.Runtime.InteropServices;

namespace BentoBox;

/// <summary>
/// The application's context: one BentoForm per saved workstation, the tray icon, the hotkeys with
/// the Leader chord, the hand-over from a second launch and the crash-recovery file. Settings are
/// saved and the application ends when the last BentoForm closes.
/// </summary>
internal sealed class WorkspaceManager : ApplicationContext, IMessageFilter
{
    public static WorkspaceManager? Current { get; private set; }

    /// <summary>The open BentoForms, in workstation order.</summary>
    public static List<BentoForm> Forms { get; } = new();

    private readonly Settings _settings;
    private readonly TrayIcon _tray;
    private readonly IpcWindow? _ipc;
    private readonly SynchronizationContext _ui;
    // A burst of `new` requests from Explorer opens one BentoBox.
    private readonly LaunchRules.NewGate _newGate = new();
    private BentoForm? _active;
    // Quit and reset close every form without forgetting their workstations.
    private bool _quitting, _resetting, _ended;

    public GlobalHotkeys Hotkeys { get; }

    public WorkspaceManager(Settings settings, BentoFile.LaunchRequest launch)
    {
        Current = this;
        _settings = settings;
        ThemePalette.Apply(_settings.Theme);
        // Taken before any form opens, for LaunchRules: which saved workstations were ever placed,
        // and which are blank.
        var saved = _settings.Workstations.OrderBy(w => w.OrderIndex)
            .Select(w => (w.Id, new LaunchRules.Saved(w.Width > 0 && w.Height > 0, LaunchRules.IsBlank(w.Layout)))).ToList();
        foreach (var ws in _settings.Workstations.OrderBy(w => w.OrderIndex).ToList()) Open(ws);
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Hotkeys = new GlobalHotkeys(OnHotkey);
        Hotkeys.Apply(_settings.Hotkeys);
        Application.AddMessageFilter(this);
        _tray = new TrayIcon(this);
        // A second launch hands its request over here and exits.
        try { _ipc = new IpcWindow(req => HandleLaunch(req, null)); }
        catch (Exception ex) { Trail.Add("ipc: no hand-over window: " + ex.Message); }
        ExplorerRegistry.Ensure(_settings.ExplorerNewEntry);
        Trail.Add($"start: {Forms.Count} BentoBox(es), launch {launch.Kind}");
        HandleLaunch(launch, saved);
    }

    // ---- the forms -------------------------------------------------------------

    /// <summary>The BentoBox last brought forward or focused, else the first open one.</summary>
    public BentoForm? ActiveForm() =>
        _active is { IsDisposed: false } a && Forms.Contains(a) ? a : Forms.FirstOrDefault(f => !f.IsDisposed);

    internal void NoteActive(BentoForm form)
    {
        if (!form.IsDisposed) _active = form;
    }

    /// <summary>The BentoBox that docks this window, or null.</summary>
    public static BentoForm? OwnerOf(IntPtr hwnd) =>
        hwnd == IntPtr.Zero ? null : Forms.FirstOrDefault(f => !f.IsDisposed && f.HasDocked(hwnd));

    /// <summary>The front-most shown BentoBox under a screen point, or null.</summary>
    public static BentoForm? FormAt(Point screen)
    {
        var under = Forms.Where(f => !f.IsDisposed && f.Visible && f.WindowState != FormWindowState.Minimized
                                     && f.IsHandleCreated && f.Bounds.Contains(screen)).ToList();
        if (under.Count <= 1) return under.FirstOrDefault();
        // Several overlap: the first in z-order (EnumWindows walks top-down) is in front.
        BentoForm? front = null;
        Native.EnumWindows((h, _) =>
        {
            front = under.FirstOrDefault(f => f.Handle == h);
            return front == null;
        }, IntPtr.Zero);
        return front ?? (Current?.ActiveForm() is { } a && under.Contains(a) ? a : under[0]);
    }

    private BentoForm Open(WorkstationState ws)
    {
        if (ws.Width <= 0 || ws.Height <= 0) Place(ws, ActiveForm());
        var form = new BentoForm(ws, _settings);
        Forms.Add(form);
        Forms.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));
        form.FormClosed += (_, _) => Closed(form);
        form.Show();
        return form;
    }

    /// <summary>A new window's place: the smallest size, centred on the work area of the screen
    /// the given BentoBox is on (else the one under the cursor).</summary>
    private static void Place(WorkstationState ws, BentoForm? near)
    {
        var screen = near is { IsDisposed: false } ? Screen.FromControl(near) : Screen.FromPoint(Cursor.Position);
        var r = BentoFile.NewWindowBounds(screen.WorkingArea, near is { IsDisposed: false, IsHandleCreated: true } ? (int)Native.GetDpiForWindow(near.Handle) : 96);
        (ws.X, ws.Y, ws.Width, ws.Height) = (r.X, r.Y, r.Width, r.Height);
    }

    private void Closed(BentoForm form)
    {
        Forms.Remove(form);
        if (ReferenceEquals(_active, form)) _active = null;
        if (_resetting) return;
        if (Forms.Count > 0)
        {
            if (_quitting) return;
            // One BentoBox closed while others stay open: its workstation is forgotten (one linked
            // to a .bento file stays reopenable from it).
            _settings.ForgetWorkstation(form.Workstation.Id);
            _settings.Save();
            WriteRecovery();
            Trail.Add($"closed \"{form.Workstation.Name}\"; {Forms.Count} BentoBox(es) left");
            return;
        }
        End();
    }

    /// <summary>The last BentoBox closed: save, clear the recovery file, let go of the tray, the
    /// hotkeys and the hand-over window, and end the message loop.</summary>
    private void End()
    {
        if (_ended) return;
        _ended = true;
        _settings.Save();
        Recovery.Write(Array.Empty<Recovery.Entry>());
        Application.RemoveMessageFilter(this);
        DisarmChord();
        Hotkeys.Dispose();
        _tray.Dispose();
        _ipc?.Dispose();
        Trail.Add("quit: settings saved");
        ExitThread();
    }

    public BentoForm NewWorkstation(BentoForm? from)
    {
        var ws = _settings.AddWorkstation();
        Place(ws, from ?? ActiveForm());
        _settings.Save();
        var form = Open(ws);
        form.BringForward();
        Trail.Add($"new workstation \"{ws.Name}\" ({ws.Id})");
        return form;
    }

    public void HideAll()
    {
        foreach (var f in Forms.Where(f => !f.IsDisposed).ToList())
            f.WindowState = FormWindowState.Minimized;
    }

    /// <summary>Every BentoBox forward, in order, the active one last so it ends on top.</summary>
    public void ShowAll()
    {
        var active = ActiveForm();
        foreach (var f in Forms.Where(f => !f.IsDisposed && !ReferenceEquals(f, active)).ToList())
            f.BringForward();
        active?.BringForward();
    }

    public void ShowActiveFromTray() => ActiveForm()?.BringForward();

    /// <summary>Closes every BentoBox; each gives its apps back and reopens next time.</summary>
    public void QuitAll()
    {
        Trail.Add($"quit all ({Forms.Count} open)");
        _quitting = true;
        foreach (var f in Forms.ToList()) f.Close();
        // A BentoBox that refused to close keeps the application running as before.
        if (Forms.Count > 0) _quitting = false;
    }

    /// <summary>Hands every docked window back; used when the process is going down.</summary>
    public void UndockEverything()
    {
        foreach (var f in Forms.ToList())
        {
            try { if (!f.IsDisposed) f.UndockAll(true); }
            catch (Exception ex) { Log.Error(ex); }
        }
    }

    /// <summary>Everything back to first launch: settings.json is backed up and started over, every
    /// BentoBox closes with its apps given back, and the fresh workstation opens.</summary>
    public void ResetToDefaults()
    {
        Trail.Add("reset to defaults");
        var fresh = Settings.ResetFile();
        _resetting = true;
        try
        {
            // Each BentoBox gives its apps back and closes its pages as it closes.
            foreach (var f in Forms.ToList()) f.Close();
        }
        finally { _resetting = false; }
        // The forms were handed this same instance; it takes the fresh values, and the save puts
        // them back over whatever the closing forms wrote.
        _settings.CopyFrom(fresh);
        _settings.Save();
        ThemePalette.Apply(_settings.Theme);
        HotkeysChanged();
        ExplorerRegistry.Ensure(_settings.ExplorerNewEntry);
        foreach (var ws in _settings.Workstations.OrderBy(w => w.OrderIndex).ToList()) Open(ws);
        ActiveForm()?.BringForward();
    }

    /// <summary>Every BentoBox's docked windows, for the recovery file.</summary>
    internal void WriteRecovery() =>
        Recovery.Write(Forms.Where(f => !f.IsDisposed).SelectMany(f => f.RecoveryEntries()).ToList());

    // ---- launch requests ---------------------------------------------------------

    /// <summary>A launch request: this start's own (with the saved workstations as they were
    /// before any opened) or one a second launch handed over (saved null).</summary>
    private void HandleLaunch(BentoFile.LaunchRequest req, List<(string Id, LaunchRules.Saved State)>? saved)
    {
        try
        {
            switch (req.Kind)
            {
                case BentoFile.LaunchKind.New:
                    if (saved != null)
                    {
                        _newGate.Touch(DateTime.UtcNow);
                        var (kind, index) = LaunchRules.StartupNew(saved.Select(x => x.State).ToList());
                        Trail.Add($"launch --new: {kind}");
                        if (kind == LaunchRules.StartupNewKind.AddOne) NewWorkstation(ActiveForm());
                        else (FormOf(saved[index].Id) ?? ActiveForm())?.BringForward();
                    }
                    else if (_newGate.TryAccept(DateTime.UtcNow)) NewWorkstation(ActiveForm());
                    break;
                case BentoFile.LaunchKind.Open when req.Path != null:
                    OpenFile(req.Path);
                    break;
                default:
                    if (saved == null) ShowActiveFromTray();
                    break;
            }
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    private static BentoForm? FormOf(string id) => Forms.FirstOrDefault(f => !f.IsDisposed && f.Workstation.Id == id);

    /// <summary>A .bento file names a workstation: the open one is brought forward, a closed one
    /// reopened, and an unknown one becomes a new workstation named after the file. The file is
    /// then pointed at it when BentoFile says so.</summary>
    private void OpenFile(string path)
    {
        string? content = null;
        try { content = File.ReadAllText(path); }
        catch (Exception ex) { Trail.Add($"open .bento: can't read \"{path}\": {ex.Message}"); }
        var info = BentoFile.Parse(content);
        var id = BentoFile.Resolve(info, path, _settings.KnownWorkstations());
        var form = id == null ? null : FormOf(id);
        if (form == null && id != null && _settings.Reopen(id) is { } back)
        {
            form = Open(back);
            Trail.Add($"open .bento: reopened \"{back.Name}\"");
        }
        if (form == null)
        {
            var ws = _settings.AddWorkstation();
            ws.Name = BentoFile.NameFromPath(path);
            Place(ws, ActiveForm());
            form = Open(ws);
            Trail.Add($"open .bento: new workstation \"{ws.Name}\" ({info.Kind})");
        }
        var w = form.Workstation;
        // The id wins over the path, so a moved file keeps its workstation, which follows it.
        w.FilePath = path;
        if (BentoFile.ShouldWrite(info, w.Id, w.Name))
        {
            try { File.WriteAllText(path, BentoFile.Serialize(w.Id, w.Name)); }
            catch (Exception ex) { Log.Error(ex); }
        }
        _settings.Save();
        form.BringForward();
    }

    // ---- hotkeys -------------------------------------------------------------------

    /// <summary>The hotkey settings changed: save them and register the combos again.</summary>
    public void HotkeysChanged()
    {
        _settings.Save();
        DisarmChord();
        Hotkeys.Apply(_settings.Hotkeys);
    }

    /// <summary>Runs a bound action. Switching, new BentoBox, reopening a closed tab, quick search
    /// and media are the manager's; the rest runs on the active BentoBox. The note it returns
    /// shows above the BentoBox it concerns.</summary>
    public void RunHotkey(string id)
    {
        var form = ActiveForm();
        if (form == null) return;
        string? note;
        int n = HotkeyAction.WorkstationNumber(id);
        var open = Forms.Where(f => !f.IsDisposed).ToList();
        if (n > 0)
        {
            if (n > open.Count) note = $"No BentoBox {n} ({open.Count} open)";
            else { form = open[n - 1]; form.BringForward(); note = "“" + form.WorkstationName + "”"; }
        }
        else switch (id)
        {
            case HotkeyAction.NewWorkstation:
                form = NewWorkstation(form);
                note = "“" + form.WorkstationName + "”";
                break;
            case HotkeyAction.PrevWorkstation:
            case HotkeyAction.NextWorkstation:
                if (open.Count < 2) { note = "Only one BentoBox"; break; }
                int at = open.IndexOf(form);
                form = open[(at + (id == HotkeyAction.NextWorkstation ? 1 : open.Count - 1)) % open.Count];
                form.BringForward();
                note = "“" + form.WorkstationName + "”";
                break;
            case HotkeyAction.UndoCloseTab:
                if (BentoForm.PopClosed() is not { } tab) { note = "Nothing to reopen"; break; }
                // Back to the BentoBox it came from while that one is open.
                form = FormOf(tab.WorkstationId) ?? form;
                note = form.RestoreClosedTab(tab);
                break;
            case HotkeyAction.QuickSearch:
                form.ShowQuickSearch();
                note = null;
                break;
            case HotkeyAction.MediaPlayPause:
            case HotkeyAction.MediaPrevious:
            case HotkeyAction.MediaNext:
                note = MediaHub.Instance.Hotkey(id == HotkeyAction.MediaNext ? MediaCommand.Next
                    : id == HotkeyAction.MediaPrevious ? MediaCommand.Previous : MediaCommand.PlayPause, _settings.MediaHotkeys);
                break;
            default:
                note = form.RunHotkeyAction(id);
                break;
        }
        if (!string.IsNullOrEmpty(note) && !form.IsDisposed) form.ShowStatus(note!, 2500);
    }

    /// <summary>A registered combo was pressed: the Leader arms the chord, a Direct runs.</summary>
    private void OnHotkey(string id)
    {
        if (id == HotkeySettings.LeaderId) { ArmChord(); return; }
        DisarmChord();
        RunLater(id);
    }

    // Actions run after the key's own handling returns, never inside the hook or filter.
    private void RunLater(string id) => _ui.Post(_ => { try { RunHotkey(id); } catch (Exception ex) { Log.Error(ex); } }, null);

    // ---- the Leader chord: armed by the Leader, taken by the next key --------------------

    private DateTime _chordUntil;            // MinValue while not armed
    private IntPtr _kbHook;
    private BentoForm.LowLevelKeyboardProc? _kbProc;   // kept so the collector leaves it while Windows holds it
    private System.Windows.Forms.Timer? _chordTimer;

    /// <summary>After the Leader the next key, from any app, is the chord's: a low-level keyboard
    /// hook takes it, and goes again after that key or the timeout.</summary>
    private void ArmChord()
    {
        _chordUntil = DateTime.UtcNow.AddMilliseconds(HotkeySettings.ChordTimeoutMs);
        if (_kbHook == IntPtr.Zero)
        {
            _kbProc = ChordHook;
            _kbHook = BentoForm.SetWindowsHookEx(BentoForm.WH_KEYBOARD_LL, _kbProc, BentoForm.GetModuleHandle(null), 0);
        }
        if (_chordTimer == null)
        {
            _chordTimer = new System.Windows.Forms.Timer { Interval = HotkeySettings.ChordTimeoutMs };
            _chordTimer.Tick += (_, _) => DisarmChord();
        }
        _chordTimer.Stop();
        _chordTimer.Start();
    }

    private void DisarmChord()
    {
        _chordUntil = DateTime.MinValue;
        _chordTimer?.Stop();
        if (_kbHook != IntPtr.Zero)
        {
            BentoForm.UnhookWindowsHookEx(_kbHook);
            _kbHook = IntPtr.Zero;
        }
    }

    /// <summary>A key went down while the chord may be armed. True when the chord took it: Esc
    /// cancels, any other key ends the chord and runs what is bound to it. Modifiers pass.</summary>
    private bool ChordKey(int vk)
    {
        if (_chordUntil == DateTime.MinValue) return false;
        if (DateTime.UtcNow >= _chordUntil) { DisarmChord(); return false; }
        if (Vk.IsModifier(vk)) return false;
        DisarmChord();
        if (vk == Vk.Escape) return true;
        if (_settings.Hotkeys.MatchChord(vk, CurrentMods()) is { } id) RunLater(id);
        return true;
    }

    private IntPtr ChordHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // The first field of the low-level keyboard structure is the virtual-key code.
        if (nCode >= 0 && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN)
            && ChordKey(Marshal.ReadInt32(lParam)))
            return new IntPtr(1);
        return BentoForm.CallNextHookEx(_kbHook, nCode, wParam, lParam);
    }

    /// <summary>Keys typed into BentoBox's own windows. A combo that was registered never arrives
    /// here (Windows turns it into the hotkey), so this serves the chord key and any combo whose
    /// registration did not take effect.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (Hotkeys.Pressed(ref m)) return true;
        if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
        // Keys typed into the hotkey recorder are its to record, the Leader too.
        if (Control.FromHandle(m.HWnd)?.FindForm() is HotkeyRecorder) return false;
        var hk = _settings.Hotkeys;
        if (!hk.Enabled) return false;
        int vk = (int)m.WParam & 0xFF;
        if (_chordUntil != DateTime.MinValue && ChordKey(vk)) return true;
        if (Vk.IsModifier(vk)) return false;
        var mods = CurrentMods();
        if (hk.Leader.Matches(vk, mods)) { ArmChord(); return true; }
        foreach (var (id, key, dm) in hk.DirectRegistrations())
            if (key == vk && dm == mods) { RunLater(id); return true; }
        return false;
    }

    private static HotkeyMods CurrentMods()
    {
        var m = HotkeyMods.None;
        var k = Control.ModifierKeys;
        if ((k & Keys.Control) != 0 || Down(Vk.Control)) m |= HotkeyMods.Ctrl;
        if ((k & Keys.Alt) != 0 || Down(Vk.Menu)) m |= HotkeyMods.Alt;
        if ((k & Keys.Shift) != 0 || Down(Vk.Shift)) m |= HotkeyMods.Shift;
        if (Down(Vk.LWin) || Down(Vk.RWin)) m |= HotkeyMods.Win;
        return m;
    }

    private static bool Down(int vk) => (BentoForm.GetAsyncKeyState(vk) & 0x8000) != 0;

    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
}

/// <summary>
/// The Leader and every Direct binding, registered system-wide to the UI thread. Remembers
/// which ids could not be registered (another program holds the combo), for the "In use" keycap.
/// </summary>
internal sealed class GlobalHotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private readonly Action<string> _pressed;
    private readonly Dictionary<int, string> _ids = new();
    private readonly HashSet<string> _failed = new();

    /// <summary>The combos are registered to the UI thread itself (no window), so each press
    /// arrives as a thread message that <see cref="Pressed"/> is handed by the message filter.</summary>
    public GlobalHotkeys(Action<string> pressed) => _pressed = pressed;

    public bool Failed(string id) => _failed.Contains(id);

    /// <summary>Drops every registration and makes them again from the settings; nothing while
    /// hotkeys are off.</summary>
    public void Apply(HotkeySettings hk)
    {
        foreach (int n in _ids.Keys) Unregister(n);
        _ids.Clear();
        _failed.Clear();
        if (!hk.Enabled) return;
        var all = new List<(string Id, int Vk, HotkeyMods Mods)>();
        if (hk.Leader.IsBound && HotkeySettings.ValidateLeader(hk.Leader) == null)
            foreach (int vk in hk.Leader.AllKeys()) all.Add((HotkeySettings.LeaderId, vk, hk.Leader.Modifiers));
        all.AddRange(hk.DirectRegistrations());
        int next = 1;
        foreach (var (id, vk, mods) in all)
        {
            int n = next++;
            if (RegisterHotKey(IntPtr.Zero, n, (uint)mods | MOD_NOREPEAT, (uint)vk)) _ids[n] = id;
            else if (_failed.Add(id)) Trail.Add($"hotkeys: {HotkeyAction.NameOf(id)} ({hk.Format(id)}) could not be registered");
        }
    }

    private static void Unregister(int n) => UnregisterHotKey(IntPtr.Zero, n);

    /// <summary>Runs the action of a WM_HOTKEY thread message; false for any other message.</summary>
    public bool Pressed(ref Message m)
    {
        if (m.Msg != WM_HOTKEY || m.HWnd != IntPtr.Zero || !_ids.TryGetValue((int)m.WParam, out var id)) return false;
        try { _pressed(id); } catch (Exception ex) { Log.Error(ex); }
        return true;
    }

    public void Dispose()
    {
        foreach (int n in _ids.Keys) Unregister(n);
        _ids.Clear();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
