using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Text.Json;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
#pragma warning disable CS8625

namespace BentoBox {
	internal sealed partial class BentoForm {
		private enum EtchStyle { Normal = 0, Hover = 1, Pressed = 2 }
		private enum CornerMode { Pending = 0, Split = 1, Remove = 2, Invalid = 3 }

		/// <summary>
		/// The data a low-level keyboard hook receives for each key event.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)] private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }
		internal delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

		internal const int WH_KEYBOARD_LL = 13, WM_KEYDOWN_LL = 0x0100, WM_SYSKEYDOWN_LL = 0x0104;
		private const int VK_ESCAPE = 0x1B, VK_SNAPSHOT = 0x2C, VK_S = 0x53, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
		[DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)] internal static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);
		[DllImport("user32.dll", SetLastError = true)] internal static extern bool UnhookWindowsHookEx(nint hhk);
		[DllImport("user32.dll")] internal static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
		[DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandle(string? lpModuleName);
		[DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int vKey);
	}

	/// <summary>
	/// An up-to-<see cref="Max"/> list of tabs. The tab count and the active index live
	/// here, once; callers fire their own active-changed events from the results.
	/// </summary>
	internal sealed class TabList<T> where T : class {
		public const int Max = 6;

		public int Count {get {
			return _items.Count;
		}}
		public bool Full {get {
			return _items.Count >= Max;
		}}
		public bool Empty {get {
			return _items.Count == 0;
		}}
		public IReadOnlyList<T> Items {get {
			return _items;
		}}
		/// <summary>
		/// Range-checked reads: the callers own the guard.
		/// </summary>
		public T this[int i] {get {
			return _items[i];
		}}

		/// <summary>
		/// Active is in range when any tab exists, and -1 when the list is empty.
		/// </summary>
		public int ActiveIndex {get {
			// The stored index may be out of range. It is clamped on every read. For example,
			// _active 5 with three tabs reads as 2.
			return _items.Count == 0 ? -1 : Math.Clamp(_active, 0, _items.Count - 1);
		}}
		public T? Active {get {
			return ActiveIndex < 0 ? null : _items[ActiveIndex];
		}}
		public int IndexOf(T t) {
			return _items.IndexOf(t);
		}
		public bool Contains(T t) {
			return _items.Contains(t);
		}

		public int Add(T t, bool activate = true, int at = -1) {
			if (Full || _items.Contains(t)) return -1;
			// A negative or too-large position appends. Index Count itself is a valid insert.
			var index = at < 0 || at > _items.Count ? _items.Count : at;
			_items.Insert(index, t);
			// Also activates when nothing was active yet, so a first tab added with activate false
			// still becomes active.
			if (activate || _active < 0) _active = index;
			else if (index <= _active) _active++; // inserted under the active tab
			return index;
		}

		/// <summary>
		/// Make index i active. Returns the previously active tab when it CHANGED, else null:
		/// the caller's event to fire.
		/// </summary>
		public T? Activate(int i) {
			if (i < 0 || i >= _items.Count) return null;
			var active = Active;
			_active = i;
			// Re-activating the already active tab returns null, so the caller fires no event.
			return !ReferenceEquals(active, _items[i]) ? active : null;
		}

		/// <summary>
		/// Remove t. Returns whether it was found, whether the removed tab was the active one,
		/// and the tab that is active afterwards.
		/// </summary>
		public (bool Found, bool Closed, T? Active) Remove(T t) {
			var index = _items.IndexOf(t);
			if (index < 0) return (false, false, Active);
			var activeBefore = ActiveIndex;
			_items.RemoveAt(index);
			var closed = index == activeBefore;
			// After removing the active tab, the neighbour that slid into its slot becomes active,
			// or the new last tab. For example, removing active index 3 of four tabs makes index 2
			// active.
			if (_items.Count == 0) _active = -1;
			else if (closed) _active = Math.Min(index, _items.Count - 1);
			else if (index < activeBefore) _active = activeBefore - 1;
			return (true, closed, Active);
		}

		public void Clear() {
			_items.Clear();
			_active = -1;
		}

		/// <summary>
		/// Move the tab at fromIndex to toIndex — the list order only; the active tab stays
		/// active (the list's active index re-finds it). Returns the tab's new list index, or -1
		/// when there is no tab at fromIndex.
		/// </summary>
		public int MoveTab(int fromIndex, int toIndex) {
			if (fromIndex < 0 || fromIndex >= _items.Count) return -1;
			toIndex = Math.Clamp(toIndex, 0, _items.Count - 1);
			if (fromIndex == toIndex) return toIndex;
			var active = Active;
			var movedTab = _items[fromIndex];
			_items.RemoveAt(fromIndex);
			_items.Insert(toIndex, movedTab);
			// The active tab is found again by reference, because the remove-and-insert shifts
			// indexes. For example, active index 0 moved to 2 becomes active index 2.
			if (active != null) _active = _items.IndexOf(active);
				return toIndex; }

		/// <summary>
		/// Remove the tab at index, left-aligning the rest. Returns the removed tab, or null
		/// when the index is out of range.
		/// </summary>
		public T? RemoveTabAt(int index) {
			if (index < 0 || index >= _items.Count) return null;
			var removed = _items[index];
			// Goes through Remove so the active index is adjusted as well.
			Remove(removed);
			return removed; }

		/// <summary>
		/// Insert a tab at a left-aligned list index, optionally activating it — the
		/// complement of RemoveTabAt. Delegates to Add's insert-and-adjust-active logic;
		/// returns its result (-1 when full or already present).
		/// </summary>
		public int InsertTabAt(int index, T tab, bool activate = true) {
			// A negative index appends. Larger indexes are clamped to Count, which also appends.
			return Add(tab, activate, index < 0 ? -1 : Math.Clamp(index, 0, _items.Count));
		}

		/// <summary>
		/// Exchange the entire contents of two lists while keeping both instances stable.
		/// Items and active indexes are swapped together.
		/// </summary>
		public static void SwapContents(TabList<T> a, TabList<T> b) {
			// Clearing one instance would empty both "sides".
			if (ReferenceEquals(a, b)) return;
			// A's items are copied first because a is cleared before b is refilled.
			var itemsA = a._items.ToList();
			var activeA = a._active;
			a._items.Clear();
			a._items.AddRange(b._items);
			a._active = b._active;
			b._items.Clear();
			b._items.AddRange(itemsA);
			b._active = activeA;
		}

		/// <summary>
		/// Move one tab between lists, activating it in the target. This primitive owns only
		/// membership and active-tab bookkeeping for the two collections.
		/// </summary>
		public static TabTransfer<T> Transfer(
			TabList<T> src, int index, TabList<T> dst, int at = -1) {
			if (ReferenceEquals(src, dst) || index < 0 || index >= src.Count) {
				// Tab is null whenever Moved is false, so callers check Moved before reading Tab.
				return new TabTransfer<T>(false, false, null!, null, null, false);
			}
			if (dst.Full) {
				// TargetFull separates a full target from a bad request, with the source left
				// untouched.
				return new TabTransfer<T>(false, true, null!, null, null, false);
			}
			var tab = src[index];
			// Captured before Add, which makes the moved tab the target's active tab.
			var targetOldActive = dst.Active;
			var (_, removedActive, srcNewActive) = src.Remove(tab);
				dst.Add(tab, true, at);
				return new TabTransfer<T>(true, false, tab, targetOldActive, srcNewActive, src.Empty) {
					WasActiveInSource = removedActive }; }

		private readonly List<T> _items = new List<T>();
		private int _active = -1;
	}

	/// <summary>
	/// The outcome of <see cref="TabList{T}.Transfer"/>.
	/// </summary>
	internal sealed record TabTransfer<T>(
	bool Moved,
	bool TargetFull,
	T Tab,
	T? TargetOldActive,
	T? SourceNewActive,
	bool SourceEmptied) where T : class {
		/// <summary>
		/// Was the moved tab active in the source?
		/// </summary>
		public bool WasActiveInSource { get; init; }
	}

	/// <summary>
	/// Pure functions behind dragging a tab by its grip and dropping it at another position. Kept
	/// side-effect-free so the drop geometry — the threshold, the insertion slot, the indicator
	/// position, the target index after the source is removed — doesn't have to rest on eyeballing
	/// the mouse over six pills.
	/// </summary>
	internal static class TabDragMath {
		/// <summary>
		/// How far, along either axis, the pointer must move from the press before it becomes a drag.
		/// </summary>
		public const int DragThreshold = 6;

		public static bool PastThreshold(Point start, Point now, int threshold = DragThreshold) {
			// The comparison is strict, so a move of exactly the threshold is still a click.
			return Math.Abs(now.X - start.X) > threshold || Math.Abs(now.Y - start.Y) > threshold; }

		/// <summary>
		/// Slot = the insertion slot, out of Count+1 slots: a point on pill i's left half is slot i,
		/// on its right half slot i+1, past the end Count.
		/// </summary>
		public static int InsertionSlot(IReadOnlyList<Rectangle> pills, int x) {
			for (var i = 0; i < pills.Count; i++)
				if (x < pills[i].X + pills[i].Width / 2) return i;
			return pills.Count; }

		/// <summary>
		/// The target index (in the list after `from` is removed) for an insertion slot — slot
		/// <c>from</c> and slot from+1 are the same position (index from), every later slot
		/// targets slot-1.
		/// </summary>
		public static int TargetIndex(int from, int slot) {
			// For example, from 2 and slot 4 give target 3, because index 2 is gone once the
			// dragged tab is lifted out.
			return slot <= from ? slot : slot - 1; }

		/// <summary>
		/// Where the drop indicator goes: the slot's X boundary — the left edge of the first
		/// pill, the seam between two pills, or one past the last pill's right edge.
		/// </summary>
		public static int IndicatorX(IReadOnlyList<Rectangle> pills, int slot) {
			if (pills.Count == 0) return 0;
			// The end indicators sit 2 px outside the outer pill edges.
			if (slot <= 0) return pills[0].X - 2;
			if (slot >= pills.Count) return pills[^1].Right + 2;
			return (pills[slot - 1].Right + pills[slot].X) / 2; }}
}
