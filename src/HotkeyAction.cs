/*
 * Defines the string ids for every action and builds the ordered list of (id, label) pairs that
 * the rest of the code reads. Box and Workstation build numbered ids by concatenation. BoxNumber
 * and WorkstationNumber parse those ids back, accepting only 1 through 6. All is built once, on
 * first use of the class, and NameOf searches it one entry at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BentoBox
{
    /// <summary>Every action BentoBox can perform, as stable ids. Display names are
    /// derived here, in one place.</summary>
    internal static class HotkeyAction
    {
        /// <summary>
        /// Each value is spelled the same as its constant name, and these strings serve as
        /// dictionary keys in the saved hotkey map, so renaming a value changes the stored id.
        /// </summary>
        public const string AddBox = "AddBox";
        public const string RemoveBox = "RemoveBox";
        public const string NextTab = "NextTab";
        public const string PrevTab = "PrevTab";
        public const string CloseTab = "CloseTab";
        public const string ZoomBox = "ZoomBox";
        public const string Maximize = "Maximize";
        public const string ShowHide = "ShowHide";
        public const string NewWorkstation = "NewWorkstation";
        public const string PrevWorkstation = "PrevWorkstation";
        public const string NextWorkstation = "NextWorkstation";
        public const string ResetBoxSizes = "ResetBoxSizes";
        public const string UndockAll = "UndockAll";
        public const string UndoCloseTab = "UndoCloseTab";
        public const string QuickSearch = "QuickSearch";
        public const string MediaPlayPause = "MediaPlayPause";
        public const string MediaPrevious = "MediaPrevious";
        public const string MediaNext = "MediaNext";

        /// <summary>
        /// There is no range check here: Box(7) yields "Box7", which BoxNumber then reads as 0, and
        /// BuildAll lists only boxes 1 through 6.
        /// </summary>
        public static string Box(int n) => "Box" + n;
        public static string Workstation(int n) => "Workstation" + n;

        /// <summary>Which box an id names: 1..6, else 0.</summary>
        public static int BoxNumber(string id) =>
            id.StartsWith("Box") && int.TryParse(id.AsSpan(3), out int n) && n >= 1 && n <= 6 ? n : 0;

        /// <summary>Which BentoBox an id names: 1..6, else 0.</summary>
        public static int WorkstationNumber(string id) =>
            id.StartsWith("Workstation") && int.TryParse(id.AsSpan(11), out int n) && n >= 1 && n <= 6 ? n : 0;

        /// <summary>Every action, in display order, with its label.</summary>
        private static List<(string Id, string Name)> BuildAll()
        {
            var list = new List<(string Id, string Name)>();
            // The six box entries come first in display order, so Box 1 is All[0].
            for (int n = 1; n <= 6; n++) list.Add((Box(n), $"Box {n} (again: next tab)"));
            list.Add((AddBox, "Add a box (split)"));
            list.Add((RemoveBox, "Remove a box"));
            list.Add((NextTab, "Next tab"));
            list.Add((PrevTab, "Previous tab"));
            list.Add((CloseTab, "Close / undock tab"));
            list.Add((UndoCloseTab, "Undo close tab"));
            list.Add((ZoomBox, "Zoom box"));
            list.Add((Maximize, "Maximize / restore"));
            list.Add((ShowHide, "Show / hide BentoBox"));
            list.Add((NewWorkstation, "New BentoBox"));
            list.Add((PrevWorkstation, "Previous BentoBox"));
            list.Add((NextWorkstation, "Next BentoBox"));
            // The six numbered BentoBox entries sit between NextWorkstation and ResetBoxSizes,
            // which gives 30 entries in all: 6 boxes, 12 actions, 6 BentoBoxes and 6 more actions.
            for (int n = 1; n <= 6; n++)
                list.Add((Workstation(n), $"BentoBox {n}"));
            list.Add((ResetBoxSizes, "Reset box sizes"));
            list.Add((UndockAll, "Undock all"));
            list.Add((QuickSearch, "Quick search (tabs & web)"));
            list.Add((MediaPlayPause, "Media: play / pause"));
            list.Add((MediaPrevious, "Media: previous"));
            list.Add((MediaNext, "Media: next"));
            return list;
        }

        /// <summary>
        /// BuildAll reads only constants and static methods, so it does not depend on the order in
        /// which static fields are initialized.
        /// </summary>
        public static readonly IReadOnlyList<(string Id, string Name)> All = BuildAll();

        /// <summary>
        /// An unknown id makes FirstOrDefault return the default tuple, whose Name is null, so ??
        /// falls back to the id itself. For example, NameOf("Box3") gives "Box 3 (again: next
        /// tab)", while NameOf("Foo") gives "Foo".
        /// </summary>
        public static string NameOf(string id) => All.FirstOrDefault(a => a.Id == id).Name ?? id;
    }
}
