namespace BentoBox;

/// <summary>
/// Records a new key combination for one hotkey action (or the Leader): the next key pressed,
/// with the modifiers held, is shown with what HotkeySettings says about it, and Save lands it
/// through ApplyBinding. A combination with Ctrl, Alt or Win becomes a Direct shortcut, one
/// without them a chord after the Leader; the Leader itself is always Direct.
/// </summary>
internal sealed class HotkeyRecorder : Form
{
    private readonly HotkeySettings _hk;
    private readonly string _id;
    private readonly Label _combo, _note;
    private readonly Button _save;
    private HotkeyBinding? _binding;
    private bool _win;

    /// <summary>Shows the recorder over the window and saves what it records.</summary>
    public static void Edit(BentoForm owner, Settings settings, string id)
    {
        using var rec = new HotkeyRecorder(settings.Hotkeys, id, owner.DeviceDpi / 96f);
        rec.Location = new Point(owner.Left + (owner.Width - rec.Width) / 2, owner.Top + Math.Max(0, (owner.Height - rec.Height) / 3));
        rec.TopMost = true;
        if (rec.ShowDialog(owner) != DialogResult.OK) return;
        var mgr = WorkspaceManager.Current;
        if (mgr != null) mgr.HotkeysChanged(); else settings.Save();
    }

    private HotkeyRecorder(HotkeySettings hk, string id, float k)
    {
        _hk = hk;
        _id = id;
        int S(float v) => (int)Math.Round(v * k);
        string name = id == HotkeySettings.LeaderId ? "Leader key" : HotkeyAction.NameOf(id);
        Text = "Hotkey: " + name;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.Manual;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(380), S(150));
        var prompt = new Label { Text = "Press the new key combination for “" + name + "”. Now: " + hk.Format(id), Left = S(12), Top = S(10), Width = S(356), Height = S(34) };
        _combo = new Label { Text = "…", Left = S(12), Top = S(46), Width = S(356), Height = S(28), Font = new Font(Font.FontFamily, S(15), FontStyle.Bold, GraphicsUnit.Pixel) };
        _note = new Label { Text = id == HotkeySettings.LeaderId ? "Use Ctrl, Alt or Win." : "With Ctrl, Alt or Win it works anywhere; without, it follows the Leader.", Left = S(12), Top = S(76), Width = S(356), Height = S(34) };
        _save = new Button { Text = "Save", Left = S(130), Top = S(114), Width = S(75), Enabled = false };
        var clear = new Button { Text = "Clear", Left = S(212), Top = S(114), Width = S(75) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = S(294), Top = S(114), Width = S(75) };
        _save.Click += (_, _) => Apply(_binding!);
        clear.Click += (_, _) => Apply(HotkeyBinding.Unbound());
        Controls.AddRange([prompt, _combo, _note, _save, clear, cancel]);
        CancelButton = cancel;
    }

    /// <summary>Every key comes here first, Tab, arrows and Enter included, so any of them can be
    /// recorded. Esc cancels.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        if (msg.Msg != WM_KEYDOWN && msg.Msg != WM_SYSKEYDOWN) return base.ProcessCmdKey(ref msg, keyData);
        int vk = (int)(keyData & Keys.KeyCode);
        if (vk == Vk.Escape) return base.ProcessCmdKey(ref msg, keyData);
        if (vk is Vk.LWin or Vk.RWin) _win = true;
        var mods = (keyData.HasFlag(Keys.Control) ? HotkeyMods.Ctrl : 0) | (keyData.HasFlag(Keys.Alt) ? HotkeyMods.Alt : 0)
                 | (keyData.HasFlag(Keys.Shift) ? HotkeyMods.Shift : 0) | (_win ? HotkeyMods.Win : 0);
        if (Vk.IsModifier(vk))
        {
            // Only modifiers so far: show them and wait for the key.
            _combo.Text = string.Concat(new[] { (HotkeyMods.Ctrl, "Ctrl+"), (HotkeyMods.Alt, "Alt+"), (HotkeyMods.Shift, "Shift+"), (HotkeyMods.Win, "Win+") }
                .Where(m => mods.HasFlag(m.Item1)).Select(m => m.Item2)) + "…";
            return true;
        }
        var kind = _id == HotkeySettings.LeaderId ? HotkeyKind.Direct : HotkeySettings.SuggestKind(mods);
        var b = kind == HotkeyKind.Direct ? HotkeyBinding.Direct(mods, vk) : HotkeyBinding.Chord(vk, mods);
        _combo.Text = b.Format(_hk.Leader);
        string? problem = _id == HotkeySettings.LeaderId ? HotkeySettings.ValidateLeader(b) : HotkeySettings.Problem(b);
        string? rival = problem == null ? _hk.FindConflict(_id, b) : null;
        _note.Text = problem
            ?? (rival == HotkeySettings.LeaderId ? "That's the Leader key. Pick another combo, or change the Leader first."
              : rival == HotkeySettings.ReservedId ? "Esc cancels a chord, so it can't be one."
              : rival != null ? "In use by “" + HotkeyAction.NameOf(rival) + "”: saving takes it from there."
              : kind == HotkeyKind.Direct ? "Works from any app." : "Tap the Leader, then this key.");
        bool ok = problem == null && rival is not (HotkeySettings.LeaderId or HotkeySettings.ReservedId);
        _binding = ok ? b : null;
        _save.Enabled = ok;
        return true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.LWin or Keys.RWin) _win = false;
        base.OnKeyUp(e);
    }

    /// <summary>HotkeySettings has the last word: what it refuses stays open with its reason.</summary>
    private void Apply(HotkeyBinding b)
    {
        try
        {
            string? demoted = _hk.ApplyBinding(_id, b);
            Trail.Add($"hotkey {_id}: {_hk.Format(_id)}" + (demoted != null ? $" (unbound {demoted})" : ""));
            DialogResult = DialogResult.OK;
        }
        catch (ArgumentException ex) { _note.Text = ex.Message; }
    }
}
