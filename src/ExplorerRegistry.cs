using Microsoft.Win32;

namespace BentoBox;

/// <summary>Keeps "New ▸ BentoBox" (and the .bento file type) wired to the running build. The rules
/// sit in BentoFile; detection and the writes stay here.</summary>
static class ExplorerRegistry
{
    public static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    public static void Ensure(bool enabled)
    {
        try
        {
            // When disabled, nothing is checked or written, and nothing already registered is
            // removed.
            if (!enabled) return;
            var exe = ExePath;
            string? claimed; using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\BentoBox.Workstation")) claimed = k?.GetValue("BentoBoxExe") as string;
            if (BentoFile.NeedsRegister(true, claimed, exe, AllPresent(exe))) Register(exe);
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    static string? Read(string sub, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(sub);
        // Reads the raw text without expanding %variables%, so a value is compared exactly as
        // Register stored it.
        var v = k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A value that is not a string, such as a DWORD, is compared through its ToString text.
        return v is null ? null : v as string ?? v.ToString();
    }

    static bool AllPresent(string exe) => BentoFile.RegistrationComplete(exe, Read);

    /// <summary>Writes the registrations — none needs elevation under HKCU. Every value is a plain
    /// string (REG_SZ, no %variables%) so a re-run writes the same values and AllPresent holds.</summary>
    public static void Register(string exe)
    {
        foreach (var v in BentoFile.RegistryValues(exe))
            using (var k = Registry.CurrentUser.CreateSubKey(v.SubKey, true)!)
                k.SetValue(v.Name, v.Value, RegistryValueKind.String);
        foreach (var (subKey, name) in BentoFile.StaleValues)     // not created by us, not ours to keep
        {
            using var k = Registry.CurrentUser.OpenSubKey(subKey, true);
            if (k?.GetValue(name) != null) { k.DeleteValue(name, false); Trail.Add($"explorer: removed stale {subKey}\\{name}"); }
        }
        // This has its own catch so that a failure here still lets the cache clear and the notify
        // run.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.bento\BentoBox.Workstation", false); } catch (Exception ex) { Log.Error(ex); }
        ClearNewMenuCache();
        Notify();
        Trail.Add($"explorer: registered New › BentoBox and right-click › Open BentoBox (\"{exe}\" --new, no files) ");
    }

    public static void Unregister()
    {
        try
        {
            var changed = false;
            foreach (var (subKey, name, ours) in BentoFile.OwnedTrees)
            {
                string? value; using (var k = Registry.CurrentUser.OpenSubKey(subKey)) value = k?.GetValue(name) as string;
                // A tree is deleted only when its marker value matches one of ours, ignoring case.
                // A tree holding any other value is left in place.
                if (value is not null && ours.Any(w => string.Equals(value, w, StringComparison.OrdinalIgnoreCase)))
                    { Registry.CurrentUser.DeleteSubKeyTree(subKey, false); changed = true; }
            }
            // Explorer is refreshed only when a tree was actually deleted.
            if (changed) { ClearNewMenuCache(); Notify(); Trail.Add("explorer: removed New › BentoBox, Open BentoBox and the .bento type"); }
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>Explorer caches the built ▸New list. After our own register/unregister, drop that cache so the change shows without making the user restart explorer.exe.</summary>
    static void ClearNewMenuCache()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Discardable\PostSetup\ShellNew", false); }
        catch (Exception ex) { Log.Error(ex); }
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);
    const int SHCNE_ASSOCCHANGED = 0x08000000;
    const uint SHCNF_IDLIST = 0;

    static void Notify()
    {
        // With SHCNE_ASSOCCHANGED both item pointers are unused, so zeros are passed.
        try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0); }
        catch (Exception ex) { Log.Error(ex); }
    }
}
