namespace BentoBox;

/// <summary>
/// Pure functions that decide which windows to reopen at startup.
/// </summary>
internal static class LaunchRules {
    public readonly record struct Saved(bool Placed, bool Blank);

    public enum StartupNewKind { UseFresh, ReuseBlank, AddOne }

    public static (StartupNewKind kind, int index) StartupNew(
        IReadOnlyList<Saved> saved) {
        // No saved windows, or one that was never placed, means the window already open is used as
        // is.
        if (saved.Count == 0 || (saved.Count == 1 && !saved[0].Placed))
            return (StartupNewKind.UseFresh, 0);
        for (int i = 0; i < saved.Count; i++)
            if (saved[i].Blank) return (StartupNewKind.ReuseBlank, i);
        return (StartupNewKind.AddOne, -1);
    }

    /// <summary>A window is "blank" when it carries no real content: no layout,
    /// or a single box without tabs.</summary>
    public static bool IsBlank(LayoutState? layout)
        => layout is null || (layout.Split is null && layout.TabsOrLegacy().Count == 0);

    // The automatic name for a duplicate was once squashed ("BentoBox1"); it is now "BentoBox 1".
    private static readonly System.Text.RegularExpressions.Regex Squashed =
        new(@"^BentoBox(\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Rewrite the squashed “BentoBox1” automatic name to “BentoBox 1”.</summary>
    public static string FixAutoName(string? name) {
        string n = name ?? "";
        // Only the trimmed text is matched, so a name that doesn't match comes back untrimmed;
        // null becomes "". "BentoBox12" becomes "BentoBox 12".
        var m = Squashed.Match(n.Trim());
        return m.Success ? $"BentoBox {m.Groups[1].Value}" : n;
    }

    /// <summary>
    /// Throttle for clients that ask to open a new window.
    /// A burst of N requests within <see cref="Window"/> shows once.
    /// </summary>
    public sealed class NewGate {
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(2);
        private DateTime? _last;

        /// <summary>True if the caller should open/activate; false if a recent
        /// request already did so within the window.</summary>
        public bool TryAccept(DateTime nowUtc) {
            // A request less than Window after the last accepted one is refused. Refusals do not
            // move _last, so requests a second apart are accepted at 0 s and 2 s. A time earlier
            // than _last is accepted and reseeds the gate.
            if (_last.HasValue && nowUtc - _last.Value < Window && nowUtc >= _last.Value)
                return false;
            _last = nowUtc;
            return true;
        }

        /// <summary>Seed the gate as if a request just happened.</summary>
        public void Touch(DateTime nowUtc) => _last = nowUtc;
    }
}
