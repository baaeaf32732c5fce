/*
 * Under HKEY_LOCAL_MACHINE, points the preview-handler entry of a fixed set of extensions, and of
 * the class names those extensions default to, at this program's handler CLSID, and undoes that.
 * Claim records each foreign handler it overwrites as a value under ReplacedKey, named by type.
 * Release reads those values back, restores any handler whose CLSID is still registered, deletes
 * ours otherwise, and then removes the record. Both walk the same Types set and end by telling the
 * shell that associations changed. Each registry step is wrapped so that one failing type does not
 * stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DesignPreviewer.Preferences;

/// Sets our preview handler for the file types below, and puts back the handler it replaced.
internal static class PreviewPaneChoice
{
    private const string SettingsKey = @"Software\Design Previewer";
    private const string ReplacedKey = SettingsKey + @"\ReplacedPreviewHandlers";
    private const string RetiredSettingName = "PreviewIllustratorFiles";
    private const string PreviewHandlerIid = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";
    private const string OurPreviewHandler = "{6782121D-5AE8-4D09-8D6F-EA1F8F4B25C4}";

    private static readonly string[] Extensions = [".ai", ".ait", ".eps", ".epsf"];

    /// Makes ours the preview handler of each type, keeping the one it replaces.
    public static void Claim()
    {
        try
        {
            using var settings = Registry.LocalMachine.OpenSubKey(SettingsKey, writable: true);
            // A missing settings key or value is ignored.
            settings?.DeleteValue(RetiredSettingName, throwOnMissingValue: false);
        }
        catch { }

        foreach (var progId in Types())
        {
            try
            {
                var handler = HandlerKey(progId);
                using var existing = Registry.LocalMachine.OpenSubKey(handler);
                var holder = existing?.GetValue(null) as string;
                // An entry that is already ours is skipped, so running Claim again never records
                // our own CLSID as the handler to restore.
                if (IsOurs(holder))
                    continue;
                // A class name without a handler of its own is left alone; an extension always gets ours.
                if (!progId.StartsWith('.') && holder is null)
                    continue;

                // Kept, so Release can put it back.
                if (holder is not null)
                    using (var replaced = Registry.LocalMachine.CreateSubKey(ReplacedKey))
                        replaced.SetValue(progId, holder);

                // CreateSubKey opens the path for writing, creating it if it is absent.
                using var key = Registry.LocalMachine.CreateSubKey(handler);
                key.SetValue(null, OurPreviewHandler);
            }
            catch { }
        }

        NotifyShell();
    }

    /// Puts a kept handler back, or deletes ours. Best-effort.
    public static void Release()
    {
        foreach (var progId in Types())
        {
            try
            {
                var handler = HandlerKey(progId);
                using var key = Registry.LocalMachine.OpenSubKey(handler, writable: true);
                // Only entries that still point at ours are touched, so a handler set by someone
                // else since Claim stays as it is.
                if (!IsOurs(key?.GetValue(null) as string))
                    continue;

                var kept = Replaced(progId);
                // If the kept handler's class is no longer registered, our entry is deleted rather
                // than pointed at a missing class.
                if (kept is not null && IsRegistered(kept))
                    key!.SetValue(null, kept);
                else
                {
                    key!.Close();
                    Registry.LocalMachine.DeleteSubKeyTree(handler, throwOnMissingSubKey: false);
                }
            }
            catch { }
        }

        // Deleted only after the loop, because each Replaced lookup inside the loop still reads
        // it.
        try { Registry.LocalMachine.DeleteSubKeyTree(ReplacedKey, throwOnMissingSubKey: false); }
        catch { }
        NotifyShell();
    }

    /// The extensions, plus the class their defaults point at, plus every type with a kept handler.
    private static IEnumerable<string> Types()
    {
        // Case-insensitive, like registry key names, so names that differ only in case count once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in Extensions)
        {
            names.Add(ext);
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + ext);
                // The extension key's default value names its class. IsTypeName rejects empty,
                // overlong or path-like names before they are joined into a key path.
                if (key?.GetValue(null) is string progId && IsTypeName(progId))
                    names.Add(progId);
            }
            catch { }
        }

        try
        {
            using var replaced = Registry.LocalMachine.OpenSubKey(ReplacedKey);
            // Adds types recorded by an earlier Claim even if no extension points at them now, so
            // Release can still restore them.
            foreach (var name in replaced?.GetValueNames() ?? [])
                if (IsTypeName(name))
                    names.Add(name);
        }
        catch { }

        return names;
    }

    private static string? Replaced(string type)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ReplacedKey);
        return key?.GetValue(type) as string;
    }

    /// Only worth restoring if it is still registered.
    private static bool IsRegistered(string clsid)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid);
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsOurs(string? clsid) =>
        string.Equals(clsid, OurPreviewHandler, StringComparison.OrdinalIgnoreCase);

    private static bool IsTypeName(string name) =>
        name.Length is > 0 and < 200 && !name.Contains('\\') && !name.Contains('/');

    /// <summary>
    /// ".ai" gives Software\Classes\.ai\ShellEx\ followed by the preview-handler IID.
    /// </summary>
    private static string HandlerKey(string type) => @"Software\Classes\" + type + @"\ShellEx\" + PreviewHandlerIid;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    private static void NotifyShell()
    {
        try { SHChangeNotify(0x0800_0000 /* SHCNE_ASSOCCHANGED */, 0, 0, 0); }
        catch { }
    }
}
