namespace BentoBox;

/// <summary>Split a Windows command line into exe path + arguments, and decide whether a tab's app can be re-launched from it.</summary>
static class AppCommand
{
    /// <summary>Splits a raw command line into (exe path (unquoted), raw arguments string).</summary>
    public static (string exe, string args) Split(string commandLine)
    {
        var s = (commandLine ?? "").Trim();
        if (s.Length == 0) return ("", "");
        if (s[0] == '"')
        {
            // The path ends at the next quote. With no closing quote, the whole string minus
            // quotes is the exe and there are no args.
            int end = s.IndexOf('"', 1);
            if (end < 0) return (s.Trim('"'), "");
            return (s.Substring(1, end - 1), s[(end + 1)..].Trim());
        }
        // Unquoted: an exe path may contain spaces, so cut after ".exe" when it ends the path.
        int idx = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // ".exe" must be followed by a space or the end, and must have something before it. For
        // example, C:\Program Files\A\a.exe -x gives the exe up to ".exe" and the args "-x".
        if (idx > 0 && (idx + 4 == s.Length || s[idx + 4] == ' '))
            return (s[..(idx + 4)], s[(idx + 4)..].Trim());
        // Fallback split at the first space: "notepad a.txt" gives ("notepad", "a.txt").
        int sp = s.IndexOf(' ');
        return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].Trim());
    }

    /// <summary>Hosts/processes never useful to re-launch.</summary>
    static readonly string[] NotRelaunchable = { "applicationframehost.exe", "explorer.exe", "bentobox.exe",
        "systemsettings.exe", "searchhost.exe", "shellexperiencehost.exe" };

    /// <summary>True when `exePath` is a plain, stable executable we can try to launch again cold.</summary>
    public static bool CanRelaunch(string? exePath) => !string.IsNullOrWhiteSpace(exePath)
        && exePath!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && !NotRelaunchable.Contains(Path.GetFileName(exePath.Replace('\\', '/')).ToLowerInvariant());

    /// <summary>Returns the trimmed args, or "" for a Chromium --type= helper or args over 2000 characters.</summary>
    public static string CleanArgs(string? args)
    {
        var a = (args ?? "").Trim();
        // Any --type= switch blanks the whole argument string, so the exe is relaunched with no
        // arguments.
        if (a.Contains("--type=", StringComparison.OrdinalIgnoreCase)) return "";
        return a.Length <= 2000 ? a : "";
    }

    /// <summary>Compares two exe paths (case-insensitive, "/" and "\" interchangeable).</summary>
    public static bool SameExe(string? a, string? b)
        => a != null && b != null
        && string.Equals(a.Replace('/', '\\').Trim(), b.Replace('/', '\\').Trim(), StringComparison.OrdinalIgnoreCase);
}
