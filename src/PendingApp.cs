using System.Linq;

namespace BentoBox;

/// <summary>In-session state of one slot's app.</summary>
internal sealed class PendingApp
{
    public required string Exe;
    public string? SavedTitle;   // remembered title, shown instead of the exe name when set
    /// <summary>
    /// A whitespace-only SavedTitle falls back to the exe name. Slashes are normalized first, so
    /// "C:/Tools/foo.exe" gives "foo".
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(SavedTitle)
        ? System.IO.Path.GetFileNameWithoutExtension(
            Exe.Replace('/', '\\').Split('\\').Last())
        : SavedTitle!;
    public string Args = "";     // launch arguments; exactly what the exe got
    public bool Failed;          // terminal: an unrecoverable launch error
    public bool Running;         // the command is executing right now
    public int Attempt;          // times this card has tried
}
