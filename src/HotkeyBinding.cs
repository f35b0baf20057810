using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BentoBox
{
    /// <summary>How a binding is triggered.</summary>
    internal enum HotkeyKind { None = 0, Chord = 1, Direct = 2 }

    /// <summary>A binding, in two flavors:
    ///   Chord  : the leader, then the key.
    ///   Direct : a combo such as `Alt+Shift+B`, registered globally.
    /// `AlsoNumpad` lets the key's numpad twin fire the binding too.</summary>
    internal sealed class HotkeyBinding
    {
        public HotkeyKind Kind { get; set; }
        public HotkeyMods Modifiers { get; set; }
        public int Key { get; set; }           // a Vk
        /// <summary>
        /// Defaults to true, so saved JSON without this field gets numpad twins.
        /// </summary>
        public bool AlsoNumpad { get; set; } = true;

        public static HotkeyBinding Unbound() => new HotkeyBinding { Kind = HotkeyKind.None, AlsoNumpad = false };
        public static HotkeyBinding Chord(int key, HotkeyMods mods = HotkeyMods.None, bool alsoNumpad = true) =>
            new HotkeyBinding { Kind = HotkeyKind.Chord, Key = key, Modifiers = mods, AlsoNumpad = alsoNumpad };
        public static HotkeyBinding Direct(HotkeyMods mods, int key, bool alsoNumpad = true) =>
            new HotkeyBinding { Kind = HotkeyKind.Direct, Key = key, Modifiers = mods, AlsoNumpad = alsoNumpad };

        /// <summary>
        /// Every member is a value type, so the shallow copy shares nothing with the original.
        /// </summary>
        public HotkeyBinding Clone() => (HotkeyBinding)MemberwiseClone();

        /// <summary>
        /// Derived, so it is not written to JSON. Both a Kind and a nonzero Key are needed.
        /// </summary>
        [JsonIgnore]
        public bool IsBound => Kind != HotkeyKind.None && Key != 0;

        /// <summary>This binding's keys; empty when unbound. AlsoNumpad adds the
        /// physical twin (7 also takes the numpad 7, and back).</summary>
        public IEnumerable<int> AllKeys()
        {
            // A zero Key yields nothing, even when Kind is Chord or Direct.
            if (Key == 0) yield break;
            yield return Key;
            if (AlsoNumpad)
            {
                int twin = Vk.NumpadTwin(Key);
                if (twin > 0) yield return twin;
            }
        }

        /// <summary>
        /// Modifiers must match exactly, so a binding on Ctrl+Q ignores a press of Ctrl+Shift+Q.
        /// </summary>
        public bool Matches(int vk, HotkeyMods mods) =>
            IsBound && mods == Modifiers && AllKeys().Contains(vk);

        /// <summary>Do these two share a key with the same modifiers?</summary>
        public bool Overlaps(HotkeyBinding o) =>
            IsBound && o.IsBound
            && Modifiers == o.Modifiers
            && AllKeys().Intersect(o.AllKeys()).Any();

        /// <summary>`Q`, `Alt+X`, `Ctrl+Shift+Space`: no leader.</summary>
        public string Combo()
        {
            // Modifiers always print in Ctrl, Alt, Shift, Win order, whatever flags are set.
            if (Key == 0) return "";
            var parts = new List<string>();
            if (Modifiers.HasFlag(HotkeyMods.Ctrl)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyMods.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyMods.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyMods.Win)) parts.Add("Win");
            parts.Add(Vk.Name(Key));
            return string.Join("+", parts);
        }

        /// <summary>The full form: `Alt+Shift+B, Q` for a chord with a bound leader,
        /// `(leader), Q` without one, `Ctrl+Q` for a Direct.</summary>
        public string Format(HotkeyBinding leader)
        {
            if (!IsBound) return "Unbound";
            if (Kind == HotkeyKind.Chord)
                return leader != null && leader.IsBound
                    ? leader.Combo() + ", " + Combo()
                    : "(leader), " + Combo();
            return Combo();
        }

        public override string ToString() => Kind == HotkeyKind.None
            ? "Unbound"
            : $"{Kind} {Combo()}{(AlsoNumpad && Vk.NumpadTwin(Key) > 0 ? " (+numpad)" : "")}";
    }
}
