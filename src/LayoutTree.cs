namespace BentoBox;

/// <summary>
/// The container's layout as a binary tree of boxes. Leaves are boxes, branches
/// are splits with a ratio (first↔second) and an orientation.
///
/// This class is pure layout math + structure: give it a pixel rectangle, the
/// gap, and a per-leaf minimum size, and every leaf gets a rectangle.
/// </summary>
internal abstract class LayoutNode {
    public SplitNode? Parent;
    /// <summary>The rectangle this node was given by the last Arrange, in container
    /// client pixels. Used to hit-test splitters and to turn a drag into a ratio.</summary>
    public Rectangle Bounds;
}

internal sealed class SplitNode : LayoutNode {
    public SplitOrientation Orientation;
    private double _ratio = 0.5;
    public LayoutNode First = null!;
    public LayoutNode Second = null!;

    /// <summary>Fraction of the splittable span given to <see cref="First"/> (between 0.15 and 0.85).</summary>
    public double Ratio {
        get => _ratio;
        // NaN and infinities become 0.5 before clamping; 0.9 is stored as 0.85.
        set => _ratio = Math.Clamp(double.IsFinite(value) ? value : 0.5, MinRatio, MaxRatio);
    }

    /// <summary>The thin strip between <see cref="First"/> and <see cref="Second"/> where the splitter sits.</summary>
    public Rectangle Gap;
    /// <summary>The strip the mouse must be over to grab the splitter (a little wider than the bar).</summary>
    public Rectangle Hit;

    public const double MinRatio = 0.15, MaxRatio = 0.85;
    public bool Horizontal => Orientation == SplitOrientation.Horizontal;
}

internal sealed class BoxLeaf : LayoutNode {
    public SizeLockMode LockMode = SizeLockMode.None;
    public int LockedWidth = 0;
    public int LockedHeight = 0;
    public bool LocksWidth => (LockMode == SizeLockMode.Horizontal || LockMode == SizeLockMode.All)
                              && LockedWidth > 0;
    public bool LocksHeight => (LockMode == SizeLockMode.Vertical || LockMode == SizeLockMode.All)
                               && LockedHeight > 0;

    /// <summary>Stable across restarts: pairs a saved container with the box that
    /// holds it.</summary>
    public int BoxId;
    /// <summary>The box's contents. Set on creation; there is no detached box.</summary>
    public Slot Box = null!;
}

internal sealed class LayoutTree {
    public const int MaxBoxes = 6;
    public const int MinBoxPx = 100;

    public LayoutTree(Slot first) {
        // Field initializers run before this body, so the first box always gets id 1.
        Root = new BoxLeaf { BoxId = _nextId++, Box = first };
        first.BoxId = ((BoxLeaf)Root).BoxId;
    }

    public LayoutNode Root { get; private set; }
    private int _nextId = 1;
    public int BoxCount => Leaves().Count();
    public bool CanSplit => BoxCount < MaxBoxes;

    /// <summary>The longer side of a free area, i.e. the orientation a new box
    /// uses. A square area goes left right, because a tie reads as "wide".</summary>
    public static SplitOrientation LongerSide(Rectangle r)
        => r.Width < r.Height ? SplitOrientation.Vertical : SplitOrientation.Horizontal;

    public IEnumerable<BoxLeaf> Leaves() => Walk(Root).OfType<BoxLeaf>();

    public IEnumerable<SplitNode> Splits() => Walk(Root).OfType<SplitNode>();

    /// <summary>
    /// Pre-order, First before Second. FromState maps in the same order, so the first leaf walked
    /// is the one holding the initial slot.
    /// </summary>
    private static IEnumerable<LayoutNode> Walk(LayoutNode n) {
        yield return n;
        if (n is SplitNode s) {
            foreach (var x in Walk(s.First)) yield return x;
            foreach (var x in Walk(s.Second)) yield return x;
        }
    }

    public BoxLeaf? LeafOf(Slot s) => Leaves().FirstOrDefault(l => ReferenceEquals(l.Box, s));

    /// <summary>Split a box: <paramref name="newBox"/> appears beside the existing
    /// contents with the given orientation and ratio, first when
    /// <paramref name="newFirst"/> is set, second otherwise. The split box's size
    /// lock is reset.</summary>
    public BoxLeaf? Split(BoxLeaf leaf, SplitOrientation o, double ratio, bool newFirst, Slot newBox) {
        if (!CanSplit) return null;
        var fresh = new BoxLeaf { BoxId = _nextId++, Box = newBox };
        newBox.BoxId = fresh.BoxId;
        SetSizeLock(leaf, SizeLockMode.None, Size.Empty);
        // The split takes the leaf's bounds, so it can be hit-tested before the next Arrange.
        var s = new SplitNode { Orientation = o, Ratio = ratio, Parent = leaf.Parent, Bounds = leaf.Bounds };
        // Replace reads leaf.Parent, so it must run before leaf.Parent is moved to the new split.
        Replace(leaf, s);
        s.First = newFirst ? fresh : leaf;
        s.Second = newFirst ? leaf : fresh;
        leaf.Parent = s;
        fresh.Parent = s;
        return fresh;
    }

    /// <summary>Remove a leaf's box: its sibling takes the whole area. Returns false
    /// if it was the last box. The removed leaf's size lock is reset.</summary>
    public bool Remove(BoxLeaf leaf) {
        var s = leaf.Parent;
        if (s == null) return false;                         // the last box can't be closed
        var keep = ReferenceEquals(s.First, leaf) ? s.Second : s.First;
        Replace(s, keep);
        keep.Parent = s.Parent;
        leaf.Parent = null;
        SetSizeLock(leaf, SizeLockMode.None, Size.Empty);
        return true;
    }

    /// <summary>Undo all splits: one box only, everything placed in it.</summary>
    public void Reset(Slot keep) {
        // If keep is not in the tree, it gets a new leaf with a new id; all other leaves are
        // dropped.
        var only = LeafOf(keep) ?? new BoxLeaf { BoxId = _nextId++, Box = keep };
        only.Parent = null;
        Root = only;
        keep.BoxId = only.BoxId;
        SetSizeLock(only, SizeLockMode.None, Size.Empty);
    }

    private void Replace(LayoutNode old, LayoutNode now) {
        var p = old.Parent;
        if (p == null) { Root = now; now.Parent = null; return; }
        if (ReferenceEquals(p.First, old)) p.First = now; else p.Second = now;
        now.Parent = p;
    }

    // ---- size locks ----

    /// <summary>
    /// Set a box's size lock. Locking an axis stores the box's current pixel size
    /// on that axis; <paramref name="currentBoxPx"/> must be positive on every axis
    /// the mode locks. <see cref="SizeLockMode.None"/> clears the whole lock.
    /// </summary>
    public static void SetSizeLock(BoxLeaf leaf, SizeLockMode mode, Size currentBoxPx) {
        bool needsW = mode is SizeLockMode.Horizontal or SizeLockMode.All;
        bool needsH = mode is SizeLockMode.Vertical or SizeLockMode.All;
        // A missing size for a locked axis decays to no lock, so a caller bug can
        // never hard-lock a box.
        if ((needsW && currentBoxPx.Width <= 0) || (needsH && currentBoxPx.Height <= 0))
            mode = SizeLockMode.None;
        leaf.LockMode = mode;
        // Unlocked axes store 0. Horizontal with (640, 0) keeps width 640; Horizontal with (0,
        // 480) becomes None.
        leaf.LockedWidth = mode is SizeLockMode.Horizontal or SizeLockMode.All ? currentBoxPx.Width : 0;
        leaf.LockedHeight = mode is SizeLockMode.Vertical or SizeLockMode.All ? currentBoxPx.Height : 0;
    }

    public bool AnyLocked => Leaves().Any(l => l.LockMode != SizeLockMode.None);

    /// <summary>The locked width of a subtree, <c>null</c> when it is not fully
    /// width-locked along a row (or has no width lock at all across one).</summary>
    public static int? LockedWidthOf(LayoutNode n, int gap) {
        switch (n) {
            case BoxLeaf l: return l.LocksWidth ? l.LockedWidth : null;
            // Along a row both sides must be width-locked; widths 300 and 200 with gap 6 give 506.
            case SplitNode s when s.Horizontal: { var a = LockedWidthOf(s.First, gap); var b = LockedWidthOf(s.Second, gap); return a is { } x && b is { } y ? x + gap + y : null; }
            // Across a column the widest locked child sets the width, so one lock is enough: 300
            // and none gives 300.
            case SplitNode s: return MaxOrNull(LockedWidthOf(s.First, gap), LockedWidthOf(s.Second, gap));
        }
        return null;
    }

    public static int? LockedHeightOf(LayoutNode n, int gap) {
        switch (n) {
            case BoxLeaf l: return l.LocksHeight ? l.LockedHeight : null;
            case SplitNode s when !s.Horizontal: { var a = LockedHeightOf(s.First, gap); var b = LockedHeightOf(s.Second, gap); return a is { } x && b is { } y ? x + gap + y : null; }
            case SplitNode s: return MaxOrNull(LockedHeightOf(s.First, gap), LockedHeightOf(s.Second, gap));
        }
        return null;
    }

    /// <summary>
    /// Parse a saved lock mode. Unknown names and numeric values parse to
    /// <see cref="SizeLockMode.None"/>.
    /// </summary>
    public static SizeLockMode ParseLockMode(string? s)
        => Enum.TryParse(s?.Trim(), true, out SizeLockMode m) && Enum.IsDefined(m) && !int.TryParse(s, out _)
            ? m : SizeLockMode.None;

    private static int? MaxOrNull(int? a, int? b) => a is { } x ? (b is { } y ? Math.Max(x, y) : x) : b;
    public static bool HasLockedWidth(LayoutNode n, int gap = 0) => LockedWidthOf(n, gap).HasValue;
    public static bool HasLockedHeight(LayoutNode n, int gap = 0) => LockedHeightOf(n, gap).HasValue;
    public static int MinLockedWidth(LayoutNode n, int gap) => LockedWidthOf(n, gap) ?? 0;
    public static int MinLockedHeight(LayoutNode n, int gap) => LockedHeightOf(n, gap) ?? 0;

    /// <summary>Does a split carry an axis lock on its free direction? Row split +
    /// width lock ⇒ locked; column split + height lock ⇒ locked.</summary>
    public static bool IsSplitLocked(SplitNode s, int gap = 0)
        => s.Horizontal ? (HasLockedWidth(s.First, gap) || HasLockedWidth(s.Second, gap)) : (HasLockedHeight(s.First, gap) || HasLockedHeight(s.Second, gap));

    /// <summary>Size of the first child when a split divides <paramref name="avail"/>
    /// between a locked branch and a free one, or proportionally when both are locked.
    /// Returns <c>null</c> when neither side is locked.</summary>
    public static int? LockedFirstSize(int avail, int? lockFirst, int? lockSecond, int minFirst, int minSecond) {
        if (lockFirst is null && lockSecond is null) return null;
        avail = Math.Max(0, avail);
        if (lockFirst is { } lf && lockSecond is { } ls)
            return (int)Math.Round(avail * ((double)lf / Math.Max(1, lf + ls)));
        // When the two minimums don't fit, avail is shared in proportion to them: avail 150 with
        // minimums 100 and 100 gives 75.
        if (minFirst + minSecond > avail)
            return (int)((long)avail * minFirst / Math.Max(1, minFirst + minSecond));
        // One lock is kept but clamped so both minimums survive. With avail 1000 and minSecond
        // 100, a first lock of 950 gives 900. A second lock of 300 gives a first size of 700.
        return lockFirst is { } a ? Math.Clamp(a, minFirst, avail - minSecond)
                                  : avail - Math.Clamp(lockSecond!.Value, minSecond, avail - minFirst);
    }

    /// <summary>
    /// The smallest size a subtree can shrink to without crushing its boxes:
    /// the sum of the leaves' minimums along the direction, the largest across it.
    /// </summary>
    public static Size MinSize(LayoutNode n, int gap, Func<BoxLeaf, Size> min) {
        if (n is BoxLeaf l) return min(l);
        var s = (SplitNode)n;
        var a = MinSize(s.First, gap, min);
        var b = MinSize(s.Second, gap, min);
        return s.Horizontal
            ? new Size(a.Width + gap + b.Width, Math.Max(a.Height, b.Height))
            : new Size(Math.Max(a.Width, b.Width), a.Height + gap + b.Height);
    }

    /// <summary>
    /// The smallest size a subtree needs so that, at its current ratios, no leaf
    /// falls below its minimum.
    /// </summary>
    public static Size MinSizeAtRatios(LayoutNode n, int gap, Func<BoxLeaf, Size> min) {
        if (n is BoxLeaf l) return min(l);
        var s = (SplitNode)n;
        var a = MinSizeAtRatios(s.First, gap, min);
        var b = MinSizeAtRatios(s.Second, gap, min);
        double r = s.Ratio;
        if (s.Horizontal)
            return new Size((int)Math.Ceiling(Math.Max(a.Width / r, b.Width / (1 - r))) + gap + 1, Math.Max(a.Height, b.Height));
        double h = Math.Max(a.Height / r, b.Height / (1 - r));
        return new Size(Math.Max(a.Width, b.Width), (int)Math.Ceiling(h) + gap + 1);
    }

    /// <summary>Arrange every leaf inside <paramref name="area"/> (client pixels).</summary>
    public void Arrange(Rectangle area, int gap, int hit, Func<BoxLeaf, Size> min)
        => Arrange(Root, area, gap, hit, min);

    /// <summary>
    /// Arrange the tree in <paramref name="area"/> and return every leaf's
    /// rectangle keyed by box id.
    /// </summary>
    public Dictionary<int, Rectangle> ComputeRects(Rectangle area, int gap, Func<BoxLeaf, Size> min) {
        // Passing gap as hit makes grab 0. Box ids must be unique, or ToDictionary throws.
        Arrange(area, gap, gap, min);
        return Leaves().ToDictionary(l => l.BoxId, l => l.Bounds);
    }

    private static void Arrange(LayoutNode n, Rectangle r, int gap, int hit, Func<BoxLeaf, Size> min) {
        n.Bounds = r;
        if (n is not SplitNode s) return;
        var a = MinSize(s.First, gap, min);
        var b = MinSize(s.Second, gap, min);
        // With hit 10 and gap 6, grab is 2 and Hit is 10 px wide. A hit narrower than the gap
        // gives grab 0.
        int grab = Math.Max(0, (hit - gap) / 2);     // grip strip around the gap, never below the gap
        if (s.Horizontal) {
            int avail = Math.Max(0, r.Width - gap);
            // Width 1006 with gap 6 gives avail 1000; ratio 0.3 gives 300, clamped to [100, 900]
            // when both minimums are 100.
            int w = (int)Math.Round(avail * s.Ratio);
            // When the pair can't both fit, share by minimums; otherwise never let a
            // stored ratio push one half below its minimum.
            w = a.Width + b.Width <= avail
                ? Math.Clamp(w, a.Width, avail - b.Width)
                : (int)((long)avail * a.Width / Math.Max(1, a.Width + b.Width));
            // A lock overrides the ratio. The result is written back through the clamping setter,
            // so a later unlock or save starts from the locked layout.
            int? lf = LockedFirstSize(avail, LockedWidthOf(s.First, gap), LockedWidthOf(s.Second, gap), a.Width, b.Width);
            if (lf is int lfw) {
                w = lfw;
                // Skipped when avail is 0 to avoid dividing by zero.
                if (avail > 0) s.Ratio = (double)w / avail;
            }
            s.Gap = new Rectangle(r.X + w, r.Y, gap, r.Height);
            s.Hit = new Rectangle(r.X + w - grab, r.Y, gap + 2 * grab, r.Height);
            Arrange(s.First, new Rectangle(r.X, r.Y, w, r.Height), gap, hit, min);
            // The second child gets the remainder. It is 0 when the area is narrower than the gap.
            Arrange(s.Second, new Rectangle(r.X + w + gap, r.Y, Math.Max(0, r.Width - w - gap), r.Height), gap, hit, min);
        } else {
            int avail = Math.Max(0, r.Height - gap);
            int h = (int)Math.Round(avail * s.Ratio);
            h = a.Height + b.Height <= avail
                ? Math.Clamp(h, a.Height, avail - b.Height)
                : (int)((long)avail * a.Height / Math.Max(1, a.Height + b.Height));
            int? lf = LockedFirstSize(avail, LockedHeightOf(s.First, gap), LockedHeightOf(s.Second, gap), a.Height, b.Height);
            if (lf is int lfh) {
                h = lfh;
                if (avail > 0) s.Ratio = (double)h / avail;
            }
            s.Gap = new Rectangle(r.X, r.Y + h, r.Width, gap);
            s.Hit = new Rectangle(r.X, r.Y + h - grab, r.Width, gap + 2 * grab);
            Arrange(s.First, new Rectangle(r.X, r.Y, r.Width, h), gap, hit, min);
            Arrange(s.Second, new Rectangle(r.X, r.Y + h + gap, r.Width, Math.Max(0, r.Height - h - gap)), gap, hit, min);
        }
    }

    /// <summary>The ratio a splitter drag to position <paramref name="pos"/> implies,
    /// measured against the splittable span of <paramref name="s"/>.</summary>
    public static double RatioAt(SplitNode s, int pos, int gap) {
        var r = s.Bounds;
        double span = (s.Horizontal ? r.Width : r.Height) - gap;
        if (span <= 0) return s.Ratio;
        double from = s.Horizontal ? r.X : r.Y;
        // Half the gap is subtracted so a pointer on the bar's centre maps to the current split.
        // With X 0, width 1006, gap 6 and pos 303, the ratio is 0.3. The result is unclamped until
        // assigned to Ratio.
        return (pos - from - gap / 2.0) / span;
    }

    // ---- persistence ----

    /// <summary>
    /// Externalise the tree. <paramref name="box"/> supplies the per-leaf view
    /// block; the tree adds the shape — splits with their ratios and the box ids.
    /// </summary>
    public LayoutState ToState(Action<BoxLeaf, LayoutState> box) {
        LayoutState Map(LayoutNode n) => n switch {
            BoxLeaf l => Decorate(l, new LayoutState { BoxId = l.BoxId }),
            _ => new LayoutState {
                Split = ((SplitNode)n).Horizontal ? "h" : "v",
                Ratio = Math.Round(((SplitNode)n).Ratio, 4),
                First = Map(((SplitNode)n).First),
                Second = Map(((SplitNode)n).Second)
            }
        };
        LayoutState Decorate(BoxLeaf l, LayoutState st) {
            // Lock fields are set only for locked leaves. With the JsonIgnore conditions, unlocked
            // leaves save no lock fields. The callback runs afterwards and can overwrite them.
            if (l.LockMode != SizeLockMode.None) { st.LockMode = l.LockMode.ToString(); st.LockedWidth = l.LockedWidth; st.LockedHeight = l.LockedHeight; }
            box(l, st);
            return st;
        }
        var root = Map(Root);
        // NextId is stored on the root only.
        root.NextId = _nextId;
        return root;
    }

    /// <summary>
    /// Rebuild a tree from saved state. The first saved leaf takes the initial
    /// slot, later ones get fresh slots from <paramref name="newSlot"/>, and
    /// <paramref name="box"/> seeds each leaf's contents. At most six boxes are
    /// restored.
    /// </summary>
    public static LayoutTree FromState(LayoutState? state, Func<Slot> newSlot, Action<BoxLeaf, LayoutState> box) {
        var tree = new LayoutTree(newSlot());
        if (state is null) return tree;
        int leaves = 0;
        var used = new HashSet<int>();
        LayoutNode? Map(LayoutState st, int depth) {
            // Nesting deeper than 8 levels is dropped. This bounds the recursion on hand-edited or
            // damaged state.
            if (depth > 8) return null;
            // A split tag without both children is read as a leaf.
            if (st.Split is "h" or "v" && st.First is not null && st.Second is not null) {
                var a = Map(st.First, depth + 1);
                var b = a is null ? null : Map(st.Second, depth + 1);
                // A split missing a child collapses to the child that was built. When the first
                // child is dropped, the second is not mapped and the whole split is dropped.
                if (a is null || b is null) return a ?? b;
                var split = new SplitNode { Orientation = st.Split == "h" ? SplitOrientation.Horizontal : SplitOrientation.Vertical, Ratio = st.Ratio, First = a, Second = b };
                a.Parent = split;
                b.Parent = split;
                return split;
            }
            // Leaves past the sixth return null, so the split above keeps only its other child.
            if (leaves >= MaxBoxes) return null;
            // A missing, non-positive or repeated id becomes 0 here and is given a fresh one after
            // the whole tree is read.
            int id = st.BoxId > 0 && used.Add(st.BoxId) ? st.BoxId : 0;
            // The first leaf takes the slot the constructor already made, so a single-box state
            // creates no extra slot.
            var leaf = new BoxLeaf { BoxId = id, Box = leaves++ == 0 ? ((BoxLeaf)tree.Root).Box : newSlot() };
            var locked = ParseLockMode(st.LockMode);
            // Sizes are clamped to 0..20000. A negative or missing size on a locked axis becomes
            // 0, which makes SetSizeLock fall back to no lock.
            SetSizeLock(leaf, locked, new Size(Math.Clamp(st.LockedWidth, 0, 20000), Math.Clamp(st.LockedHeight, 0, 20000)));
            box(leaf, st);
            return leaf;
        }
        // If restoring throws, the error is logged and the single-box tree from the constructor is
        // returned.
        try {
            var root = Map(state, 0);
            if (root is not null) {
                tree.Root = root;
                root.Parent = null;
                int maxUsed = used.Count > 0 ? used.Max() : 0;
                // New ids must stay clear of restored ones. With used ids {1, 3} and a saved
                // NextId of 2, the next id is 4.
                tree._nextId = Math.Max(state.NextId, maxUsed + 1);
                // Leaves that had no recorded id (or clashed) get fresh ones.
                foreach (var l in tree.Leaves()) {
                    if (l.BoxId <= 0) l.BoxId = tree._nextId++;
                    l.Box.BoxId = l.BoxId;
                }
            }
        } catch (Exception ex) { Log.Error(ex); }
        return tree;
    }

    public override string ToString() => Describe(Root);

    private static string Describe(LayoutNode n) => n switch {
        BoxLeaf l => $"box#{l.BoxId}" + l.LockMode switch {
            SizeLockMode.Horizontal => $"[W{l.LockedWidth}]",
            SizeLockMode.Vertical => $"[H{l.LockedHeight}]",
            SizeLockMode.All => $"[{l.LockedWidth}x{l.LockedHeight}]",
            _ => "",
        },
        SplitNode s => $"{(s.Horizontal ? "H" : "V")}({s.Ratio:0.00}: {Describe(s.First)} | {Describe(s.Second)})",
        _ => "?"
    };
}

/// <summary>
/// One box as saved. A tree of these is the saved container. Leaves carry the
/// per-box block (<see cref="Tabs"/>, the <see cref="WebUrl"/>/<see cref="WebZoom"/>
/// legacy pair); splits carry only <see cref="Split"/>, <see cref="Ratio"/> and
/// the two children.
/// </summary>
internal sealed class LayoutState {
    /// <summary>"h"/"v" for a split box; null for a box that holds contents.</summary>
    public string? Split { get; set; }
    /// <summary>
    /// Used when the saved JSON has no ratio.
    /// </summary>
    public double Ratio { get; set; } = 0.5;
    public LayoutState? First { get; set; }
    public LayoutState? Second { get; set; }
    /// <summary>Stable id pairing this leaf with its saved container; 0 on splits
    /// and on states saved before the id existed.</summary>
    public int BoxId { get; set; }
    /// <summary>A leaf's tabs.</summary>
    public List<TabState>? Tabs { get; set; }
    /// <summary>0-based index of the visible page on the leaf.</summary>
    public int ActiveTab { get; set; }
    /// <summary>Single web-page legacy: a leaf with a web page and no tabs.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? WebUrl { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public double WebZoom { get; set; }

    /// <summary>The leaf's tab list (web or app tabs, at most six), falling back to
    /// the legacy single-page fields when no tabs were saved.</summary>
    public List<TabState> TabsOrLegacy()
        => Tabs is { Count: > 0 } t ? t.Where(x => x is { IsWeb: true } or { IsApp: true }).Take(TabList<BoxTab>.Max).ToList()
           : string.IsNullOrWhiteSpace(WebUrl) ? []
           : [new TabState { Url = WebUrl, Zoom = WebZoom > 0 ? WebZoom : 1.0 }];
    public int NextId { get; set; }
    /// <summary>Size lock mode: <c>"None"|"Horizontal"|"Vertical"|"All"</c>.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LockMode { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int LockedWidth { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int LockedHeight { get; set; }
}
