namespace BentoBox;

/// <summary>Horizontal: the two boxes sit side by side (left|right); Vertical: stacked (top/bottom).</summary>
internal enum SplitOrientation { Horizontal, Vertical }

/// <summary>Which of a box's sides stay at their locked pixel size. Free reads the same as None.</summary>
internal enum SizeLockMode { None = 0, Free = None, Horizontal, Vertical, All }

/// <summary>Hotkey modifiers, with Windows' MOD_* values.</summary>
[Flags]
internal enum HotkeyMods { None = 0, Alt = 1, Ctrl = 2, Shift = 4, Win = 8 }

internal enum KeycapStyle { Bound, Unbound, Broken }

internal enum RowKind { Item, Toggle, Label, Separator, Chips, Slider, Tiles, Card, Group, Section }

internal enum MediaCommand { PlayPause, Previous, Next }

/// <summary>A media session's playback state, in the order the system reports it.</summary>
internal enum MediaStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

internal enum SignInStatus { Unknown, Checking, SignedIn, SignedOut }

/// <summary>Left, top, right and bottom thicknesses, in pixels.</summary>
internal readonly record struct Inset(int L, int T, int R, int B);

/// <summary>The settings and log folder: BentoBox under the user's application-data folder.</summary>
internal static class AppPaths
{
    public static string Dir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BentoBox");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

/// <summary>
/// Settles a drag's split axis: once the pointer is past the threshold, the axis follows the
/// larger delta, but only when it leads by more than the dead zone, so a diagonal drag keeps
/// whatever axis it had (none at first).
/// </summary>
internal sealed class SplitAxisTracker
{
    public SplitOrientation? Axis { get; private set; }

    public void Reset() => Axis = null;

    public SplitOrientation? Update(int dx, int dy, int threshold, int deadZone)
    {
        int ax = Math.Abs(dx), ay = Math.Abs(dy);
        if (Math.Max(ax, ay) >= threshold && Math.Abs(ax - ay) > deadZone)
            Axis = ax > ay ? SplitOrientation.Horizontal : SplitOrientation.Vertical;
        return Axis;
    }
}
