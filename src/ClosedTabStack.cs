namespace BentoBox;

/// <summary>A single closed (or moved-away) tab, remembered so Ctrl+Shift+T can bring it back.</summary>
record ClosedTab(string WorkstationId, int BoxId, int Index, string Kind, string Title)
{
    public string? Url { get; init; }
    public double Zoom { get; init; } = 1;
    public IntPtr Hwnd { get; init; }  // App tabs: the app window we detached (re-adopted on restore)
    public string? Exe { get; init; }  // still-open app tabs: path to re-launch from
    public string? Args { get; init; }
    public bool IsWeb => Kind == "web";
}

/// <summary>Bounded LIFO of recently closed/moved tabs.</summary>
sealed class ClosedTabStack
{
    public const int Capacity = 10;
    private readonly List<ClosedTab> _items = new();

    public int Count => _items.Count;
    public ClosedTab? Peek => _items.Count > 0 ? _items[^1] : null;

    public void Push(ClosedTab t)
    {
        // Entries that could never be restored are dropped: a web tab without a URL, or an app tab
        // with neither a window handle nor an exe.
        if (t.IsWeb && string.IsNullOrWhiteSpace(t.Url)) return;
        if (!t.IsWeb && t.Hwnd == IntPtr.Zero && string.IsNullOrWhiteSpace(t.Exe)) return;
        // The oldest entries sit at the front, so the 11th push discards the first one and at most
        // Capacity remain.
        _items.Add(t);
        while (_items.Count > Capacity) _items.RemoveAt(0);
    }

    public ClosedTab? Pop()
    {
        // An empty stack returns null rather than throwing.
        if (_items.Count == 0) return null;
        var t = _items[^1];
        _items.RemoveAt(_items.Count - 1);
        return t;
    }

    public void Clear() => _items.Clear();
}
