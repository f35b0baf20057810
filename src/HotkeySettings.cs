using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BentoBox
{
    /// <summary>The whole hotkey map, one JSON block.
    ///   Direct  one combo per action, works from anywhere.
    ///   Leader  one Direct combo; every Chord action rides on it: leader, then the key.
    ///   Chord   the key pressed after the leader.</summary>
    internal sealed class HotkeySettings
    {
        public const string LeaderId = "Leader";
        public const string ReservedId = "Reserved";   // Esc: a REAL key, reported as this
        public const int ChordTimeoutMs = 1800;

        public static HotkeyBinding DefaultLeader() =>
            HotkeyBinding.Direct(HotkeyMods.Alt | HotkeyMods.Shift, Vk.Letter('B'), alsoNumpad: false);

        /// <summary>The shipped chord set for every action.</summary>
        public static Dictionary<string, HotkeyBinding> DefaultBindings()
        {
            // Returns a fresh dictionary on every call, so callers may change it. No two defaults
            // overlap: 1..6, = and - take numpad twins, and Tab and Shift+Tab differ only by
            // modifiers.
            var map = new Dictionary<string, HotkeyBinding>();
            for (int n = 1; n <= 6; n++)
                map[HotkeyAction.Box(n)] = HotkeyBinding.Chord(Vk.Digit(n));
            map[HotkeyAction.AddBox] = HotkeyBinding.Chord(Vk.Oemplus);
            map[HotkeyAction.RemoveBox] = HotkeyBinding.Chord(Vk.OemMinus);
            map[HotkeyAction.NextTab] = HotkeyBinding.Chord(Vk.Tab, alsoNumpad: false);
            map[HotkeyAction.PrevTab] = HotkeyBinding.Chord(Vk.Tab, HotkeyMods.Shift, alsoNumpad: false);
            map[HotkeyAction.CloseTab] = HotkeyBinding.Chord(Vk.Back, alsoNumpad: false);
            map[HotkeyAction.ZoomBox] = HotkeyBinding.Chord(Vk.Letter('Z'), alsoNumpad: false);
            map[HotkeyAction.Maximize] = HotkeyBinding.Chord(Vk.Letter('M'), alsoNumpad: false);
            map[HotkeyAction.ShowHide] = HotkeyBinding.Chord(Vk.Letter('H'), alsoNumpad: false);
            map[HotkeyAction.NewWorkstation] = HotkeyBinding.Chord(Vk.Letter('N'), alsoNumpad: false);
            map[HotkeyAction.PrevWorkstation] = HotkeyBinding.Chord(Vk.OemOpenBrackets, alsoNumpad: false);
            map[HotkeyAction.NextWorkstation] = HotkeyBinding.Chord(Vk.OemCloseBrackets, alsoNumpad: false);
            for (int n = 1; n <= 6; n++)
                map[HotkeyAction.Workstation(n)] = HotkeyBinding.Chord(Vk.F(n), alsoNumpad: false);
            map[HotkeyAction.ResetBoxSizes] = HotkeyBinding.Chord(Vk.Letter('R'), alsoNumpad: false);
            map[HotkeyAction.UndockAll] = HotkeyBinding.Chord(Vk.Letter('U'), alsoNumpad: false);
            map[HotkeyAction.UndoCloseTab] = HotkeyBinding.Chord(Vk.Letter('T'), alsoNumpad: false);
            map[HotkeyAction.QuickSearch] = HotkeyBinding.Chord(Vk.Space, alsoNumpad: false);
            map[HotkeyAction.MediaPlayPause] = HotkeyBinding.Chord(Vk.Letter('P'), alsoNumpad: false);
            map[HotkeyAction.MediaPrevious] = HotkeyBinding.Chord(Vk.Oemcomma, alsoNumpad: false);
            map[HotkeyAction.MediaNext] = HotkeyBinding.Chord(Vk.OemPeriod, alsoNumpad: false);
            return map;
        }

        public static HotkeySettings Default() => new HotkeySettings();

        /// <summary>Missing or null ids read as unbound.</summary>
        public HotkeyBinding Get(string id) =>
            Bindings.TryGetValue(id, out var b) && b != null ? b : HotkeyBinding.Unbound();

        /// <summary>
        /// Stores the binding as given, with no Problem or conflict check, unlike ApplyBinding.
        /// </summary>
        public void Set(string id, HotkeyBinding b) => Bindings[id] = b ?? HotkeyBinding.Unbound();

        /// <summary>"Alt+Shift+B, Q" for a chord; the Leader is its own combo. Unbound says so.</summary>
        public string Format(string id)
        {
            if (id == LeaderId) return !Leader.IsBound ? "Unbound" : Leader.Combo();
            return Get(id).Format(Leader);
        }

        /// <summary>Fixes a loaded map to the code's current set of actions. Returns
        /// true if it had to change anything.</summary>
        public bool Normalize()
        {
            bool changed = false;
            // A null or Chord Leader is replaced with the default. An unbound Leader stays as it
            // is.
            if (Leader == null || Leader.Kind == HotkeyKind.Chord)
            {
                Leader = DefaultLeader();
                changed = true;
            }
            Bindings ??= new Dictionary<string, HotkeyBinding>();
            var known = DefaultBindings();
            // ToList snapshots the ids, because removing entries while enumerating Keys throws.
            foreach (var id in Bindings.Keys.ToList())
                if (!known.ContainsKey(id)) { Bindings.Remove(id); changed = true; }
            foreach (var (id, def) in known)
            {
                if (!Bindings.TryGetValue(id, out var b) || b == null)
                {
                    // A missing action gets its default back only when no stored chord already
                    // uses those keys. If another action holds Chord Z, a missing ZoomBox comes
                    // back Unbound.
                    Bindings[id] = FindConflict(id, def) == null ? def : HotkeyBinding.Unbound();
                    changed = true;
                }
                else if (b.Kind != HotkeyKind.None && (b.Key <= 0 || b.Key > 254 || Vk.IsModifier(b.Key)))
                {
                    // Key codes run 1..254. A bound entry outside that range, or one on a bare
                    // modifier, goes Unbound.
                    Bindings[id] = HotkeyBinding.Unbound();
                    changed = true;
                }
                else if (b.Kind == HotkeyKind.None && (b.Key != 0 || b.Modifiers != HotkeyMods.None))
                {
                    b.Key = 0;
                    b.Modifiers = HotkeyMods.None;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Why a binding can't even be saved; null when it's shaped right.</summary>
        public static string Problem(HotkeyBinding b)
        {
            // Unbound always passes. Shift alone doesn't qualify a Direct, since Shift+A just
            // types a capital. Chords may carry any modifiers.
            if (!b.IsBound) return null;
            if (Vk.IsModifier(b.Key)) return "Pick a key, not just a modifier.";
            if (b.Kind == HotkeyKind.Chord && b.Key == Vk.Escape) return "Esc cancels a chord, so it can't be one.";
            if (b.Kind == HotkeyKind.Direct
                && (b.Modifiers & (HotkeyMods.Alt | HotkeyMods.Ctrl | HotkeyMods.Win)) == 0)
                return "A direct shortcut needs Ctrl, Alt or Win.";
            return null;
        }

        /// <summary>What `candidate` would run into, as its owner's id: an action,
        /// the Leader or the reserved Esc. Chords only clash with chords, Directs
        /// (and the Leader) with Directs.</summary>
        public string FindConflict(string actionId, HotkeyBinding candidate)
        {
            if (candidate == null || !candidate.IsBound) return null;
            // Checked first, so a chord on Esc reports Reserved even if an action also holds Esc.
            if (candidate.Kind == HotkeyKind.Chord && candidate.Key == Vk.Escape) return ReservedId;
            // The Leader is compared only with Directs, never with itself. Chords follow the
            // leader, so they can't clash with it. Among actions, the first rival in dictionary
            // order is returned.
            bool direct = actionId == LeaderId || candidate.Kind == HotkeyKind.Direct;
            if (direct && actionId != LeaderId && Leader.Overlaps(candidate)) return LeaderId;
            foreach (var (id, b) in Bindings)
                if (id != actionId && b != null && b.IsBound
                    && (b.Kind == HotkeyKind.Direct) == direct && b.Overlaps(candidate))
                    return id;
            return null;
        }

        /// <summary>Which chord action a key press runs, or null. Shift+= also finds
        /// a chord bound to plain =.</summary>
        public string MatchChord(int vk, HotkeyMods mods)
        {
            foreach (var (id, b) in Bindings)
                if (b != null && b.Kind == HotkeyKind.Chord && b.Matches(vk, mods)) return id;
            // Runs after the exact pass, so a chord bound to Shift+= wins over one on plain =.
            // Shift+= is how + is typed where the two share a key.
            if (mods == HotkeyMods.Shift && vk == Vk.Oemplus)
                foreach (var (id, b) in Bindings)
                    if (b != null && b.Kind == HotkeyKind.Chord && b.Matches(vk, HotkeyMods.None)) return id;
            return null;
        }

        /// <summary>Ctrl, Alt or Win (never Shift alone), so the leader doesn't
        /// interfere with typing.</summary>
        public static string ValidateLeader(HotkeyBinding b)
        {
            if (b == null || b.Key == 0) return "Press a key combination.";
            if (Vk.IsModifier(b.Key)) return "Pick a key, not just a modifier.";
            if (b.Key == Vk.Escape) return "Esc cancels a chord, so it can't be the Leader.";
            if ((b.Modifiers & (HotkeyMods.Alt | HotkeyMods.Ctrl | HotkeyMods.Win)) == 0)
                return "Use Ctrl, Alt, or Win so it doesn't interfere with typing";
            return null;
        }

        /// <summary>Chord when a capture has no Ctrl, Alt or Win; Direct otherwise.</summary>
        public static HotkeyKind SuggestKind(HotkeyMods mods) =>
            (mods & (HotkeyMods.Alt | HotkeyMods.Ctrl | HotkeyMods.Win)) == 0
                ? HotkeyKind.Chord
                : HotkeyKind.Direct;

        public static bool HasNumpadTwin(int vk) => Vk.NumpadTwin(vk) > 0;

        /// <summary>Lands an edit, and resolves its conflicts in the same breath: each
        /// conflicting action goes Unbound. Returns the first action it unbound, or
        /// null. A clash with the Leader or the reserved Esc can't be resolved and
        /// throws.</summary>
        public string ApplyBinding(string actionId, HotkeyBinding b)
        {
            // Works on a copy, so the caller's object is never stored or changed.
            b = b?.Clone() ?? HotkeyBinding.Unbound();
            if (!b.IsBound) b = HotkeyBinding.Unbound();
            // AlsoNumpad is kept only where a twin exists. For Q, for example, it is cleared.
            if (b.IsBound && !HasNumpadTwin(b.Key)) b.AlsoNumpad = false;
            if (actionId == LeaderId)
            {
                // The leader is ALWAYS a Direct.
                b.Kind = HotkeyKind.Direct;
                var bad = ValidateLeader(b);
                if (bad != null) throw new ArgumentException(bad);
            }
            else
            {
                var bad = Problem(b);
                if (bad != null) throw new ArgumentException(bad);
            }
            string demoted = null;
            // Unbinds one rival per pass, because a key with AlsoNumpad can hit one action on 7
            // and another on Num 7. Leader and Reserved are found before any action, so those
            // throws come on the first pass with nothing unbound. An unbound rival is not found
            // again, so 64 passes exceed the 30 known actions.
            for (int pass = 0; pass < 64; pass++)
            {
                var rival = FindConflict(actionId, b);
                if (rival == null) break;
                if (rival == ReservedId) throw new ArgumentException("Esc cancels a chord, so it can't be one.");
                if (rival == LeaderId) throw new ArgumentException("That's the Leader key. Pick another combo, or change the Leader first.");
                Bindings[rival] = HotkeyBinding.Unbound();
                // Only the first action unbound is reported.
                demoted ??= rival;
            }
            if (actionId == LeaderId) Leader = b; else Bindings[actionId] = b;
            return demoted;
        }

        public void ResetDefaults() =>
            (Leader, Bindings) = (DefaultLeader(), DefaultBindings());

        /// <summary>
        /// Short label: "Off" when unbound, with any twin appended compactly, e.g. "7 / Num7".
        /// </summary>
        public string Keycap(string id)
        {
            if (id == LeaderId) return Leader.IsBound ? Leader.Combo() : "Off";
            var b = Get(id);
            if (!b.IsBound) return "Off";
            var txt = b.Combo();
            if (b.AlsoNumpad) {
                var twin = Vk.NumpadTwin(b.Key);
                if (twin > 0) txt += " / " + Vk.Name(twin).Replace("Num ", "Num");
            }
            return txt;
        }

        /// <summary>Every key of every valid Direct action, to be registered globally.</summary>
        public IEnumerable<(string Id, int Vk, HotkeyMods Mods)> DirectRegistrations()
        {
            // Each twin key is registered separately under the same id. Entries that fail Problem
            // are skipped, and the Leader is not included.
            foreach (var (id, b) in Bindings)
                if (b != null && b.Kind == HotkeyKind.Direct
                    && b.IsBound && Problem(b) == null)
                    foreach (var vk in b.AllKeys()) yield return (id, vk, b.Modifiers);
        }

        public bool Enabled { get; set; } = true;
        // The Leader default is Direct: Alt+Shift+B.
        public HotkeyBinding Leader { get; set; } = DefaultLeader();
        /// <summary>
        /// Replaced wholesale when JSON supplies it. Ids missing from the saved block come back
        /// through Normalize.
        /// </summary>
        public Dictionary<string, HotkeyBinding> Bindings { get; set; } = DefaultBindings();
    }
}
