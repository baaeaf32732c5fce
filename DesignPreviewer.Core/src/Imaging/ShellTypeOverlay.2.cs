using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DesignPreviewer.Core.Naming;
using Microsoft.Win32;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Decides per extension whether Windows draws its own type overlay on a thumbnail, judged
/// from the executable and prog-id registered for the file type.
/// </summary>
public static class ShellTypeOverlay
{
    /// <summary>Extensions whose thumbnails we may brand - those only.</summary>
    public static readonly IReadOnlyList<string> BadgedExtensions =
        [.. Formats.Extensions, ".pui", ".puic", ".puiplugin"];

    /// <summary>
    /// Entries older than 30 seconds are recomputed, so registration changes show up within that
    /// time.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    // Never evicted: keys are file extensions, a small finite set.
    private static readonly ConcurrentDictionary<string, (bool Overlay, DateTime Checked)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Executable whose registration means Windows draws no overlay.</summary>
    private const string ExcludedExecutable = "\u9999\u91d1\u557e\u9999\u6f7a\u6402\u9891\u672c\u4d54\u6d63\u6f5d\u9634\u7a7f\u5f96\u5f7f\u5176\u4f55\u6555\u91cd\u9f55\u4f86\u9950\u613b\u50d1\u3526\u5a82\u5d54\u575e\u4556\u5e37\u32df\u5550\u7d1a\u7858\u5c80\u542d\u5644\u668e\u3526\u375b\u406e\u554f\u8470\u6828\u4f53\u542d\u5d89\u5250\u4432\u7391\u7449\u7f50\u3833\u35b9\u352a\u3747\u355a\u3353\u34d1";

    /// <summary>True when Windows would draw a type overlay for the extension, so ours must not.
    /// Results are cached for a short time.</summary>
    public static bool WindowsDrawsOverlay(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return false;
        // Normalises "png" and ".png" to one cache key.
        var ext = extension.StartsWith('.') ? extension : "." + extension;

        // A stale entry is ignored rather than removed; the recomputed result then overwrites it.
        if (Cache.TryGetValue(ext, out var cached) && DateTime.UtcNow - cached.Checked < Ttl)
            return cached.Overlay;

        var overlay = ComputeWindowsDrawsOverlay(ext);
        // Concurrent callers may both compute; the last write wins, which is harmless because both
        // read the same registry state.
        Cache[ext] = (overlay, DateTime.UtcNow);
        return overlay;
    }

    /// <summary>Fingerprint of the current registration state of every badged extension,
    /// read fresh, so a registration change yields a different value.</summary>
    public static string StateFingerprint()
    {
        // Bypasses the cache so the fingerprint reflects the registry as it is now.
        var sb = new System.Text.StringBuilder();
        foreach (var ext in BadgedExtensions)
            sb.Append(ext).Append('=').Append(ComputeWindowsDrawsOverlay(ext) ? '1' : '0').Append(';');
        return sb.ToString();
    }

    /// <summary>".ext" for a file name, or null when there is none.</summary>
    public static string ExtensionOf(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var ext = Path.GetExtension(fileName);
        // Path.GetExtension returns "." for a trailing dot and empty for none; both yield null.
        return ext.Length > 1 ? ext : null;
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(int flags, int str, string pszAssoc, string pszExtra, StringBuilder pszOut, ref uint pcchOut);
    /// <summary>ASSOCF_INIT_IGNOREUNKNOWN | ASSOCF_VERIFY | ASSOCF_NOTRUNCATE.</summary>
    private const int AssocFlags = 0x460;
    /// <summary>
    /// AssocQueryStringW returns an HRESULT; only S_OK counts as a value.
    /// </summary>
    private const int AssocQuerySuccess = 0;
    private enum AssocStr : int
    {
        Executable = 2,
        ProgId = 20,
    }

    private static bool ComputeWindowsDrawsOverlay(string extension)
    {
        try
        {
            var executable = QueryAssocString(extension, AssocStr.Executable);
            // No registered executable means no handler, so no Windows overlay.
            if (executable is not { Length: > 0 }) return false;

            if (Path.GetFileName(executable).Equals(ExcludedExecutable, StringComparison.OrdinalIgnoreCase))
                return false;

            var progId = QueryAssocString(extension, AssocStr.ProgId);
            // A prog-id carrying the empty marker value also means no overlay; a missing prog-id
            // does not stop the true result.
            if (progId is { Length: > 0 } && HasEmptyMarkerValue(progId))
                return false;

            return true;
        }
        catch
        {
            // Any registry or interop failure is treated as no overlay, so our own badge is drawn.
            return false;
        }
    }

    /// <summary>True when the prog-id's key carries the marker value, present and empty.</summary>
    private static bool HasEmptyMarkerValue(string progId)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(progId);
        // A missing key or non-string value gives null, which counts as not empty.
        var value = key?.GetValue("FriendlyAppName") as string;
        // Only a value that exists and is the empty string matches.
        return value is { Length: 0 };
    }

    private static string QueryAssocString(string assoc, AssocStr value)
    {
        // With ASSOCF_NOTRUNCATE a result longer than 512 characters fails instead of being cut,
        // giving null.
        uint chars = 512;
        var buffer = new StringBuilder((int)chars);
        return AssocQueryStringW(AssocFlags, (int)value, assoc, null, buffer, ref chars) is
            AssocQuerySuccess
                ? buffer.ToString()
                : null;
    }
}
