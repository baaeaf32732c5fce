/*
 * Answers whether the Windows shell already draws an application overlay on icons of an extension,
 * caching each answer per extension, case-insensitively, for thirty seconds. WindowsDrawsOverlay
 * normalizes the extension, then reuses a fresh cache entry or calls Find. Find first asks the
 * shell's association object for the overlay value, through a shell item built for a path with
 * that extension. When that gives no value, it falls back to the associated executable and, if the
 * lookup failed, the ProgID's registry key. StateFingerprint bypasses the cache, and every failure
 * counts as no overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Tells whether Windows itself already marks an extension's icon with an application
/// overlay, so the previewer only adds its own badge where Windows doesn't.
///
/// The decision reads the shell's association data for the extension. When that data
/// carries an overlay value, the value decides. Otherwise the extension needs an
/// associated executable, and when the shell lookup failed, the extension's ProgID must
/// not hold an empty overlay value. Anything that cannot be classified is not badged.
/// </summary>
public static class ShellTypeOverlay
{
  /// <summary>
  /// Extensions the previewer badges with the overlay.
  /// </summary>
  public static readonly IReadOnlyList<string> BadgedExtensions = new[]
  {
      ".svg", ".svgz", ".gpx", ".geojson", ".svc", ".todo",
      ".htm", ".html", ".xml", ".mhtml", ".shtml",
      ".xaml", ".desig",
      ".json", ".yaml", ".yml",
      ".lnk",
      ".sln",
      ".pdf",
  };

  public static bool WindowsDrawsOverlay(string extension)
  {
    // Blank input never reaches the shell and counts as no overlay.
    if (string.IsNullOrWhiteSpace(extension)) return false;
    // Adding the dot lets "svg" and ".svg" share one cache entry and form a valid association
    // string.
    var ext = extension.StartsWith('.') ? extension : "." + extension;
    // An entry answers only while younger than CacheRefresh; one stored at 10:00:00 answers until
    // 10:00:30, and later calls recompute it.
    if (Cache.TryGetValue(ext, out var hit)
        && DateTime.UtcNow - hit.ComputedUtc < CacheRefresh)
    {
      return hit.Value;
    }
    // Concurrent misses each compute, and the last write stands.
    var value = Find(ext);
    Cache[ext] = (value, DateTime.UtcNow);
    return value;
  }

  /// <summary>
  /// "ext=0/1;" per badged extension, freshly detected — the async thumbnail cache
  /// keys on this, so an extension whose app registration changes re-renders.
  /// </summary>
  public static string StateFingerprint()
  {
    // Calls Find directly, so a cached answer never hides a registration change; the result reads
    // like ".svg=1;.svgz=0;" in BadgedExtensions order.
    var sb = new StringBuilder();
    foreach (var ext in BadgedExtensions)
    {
      sb.Append(ext).Append('=').Append(Find(ext) ? '1' : '0').Append(';');
    }
    return sb.ToString();
  }

  /// <summary>".ext" of the file name, null when there is none.</summary>
  public static string? ExtensionOf(string fileName)
  {
    if (string.IsNullOrWhiteSpace(fileName)) return null;
    var ext = System.IO.Path.GetExtension(fileName);
    // GetExtension gives "." for a trailing dot and an empty string for none; "plan." yields null,
    // "plan.svg" yields ".svg".
    return ext.Length > 1 ? ext : null;
  }

  private static readonly TimeSpan CacheRefresh = TimeSpan.FromSeconds(30);
  /// <summary>
  /// Ignoring case lets ".SVG" and ".svg" share one entry, which holds the answer and the UTC time
  /// it was computed.
  /// </summary>
  private static readonly ConcurrentDictionary<string, (bool Value, DateTime ComputedUtc)> Cache
      = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>HRESULT_FROM_WIN32(ERROR_NO_ASSOCIATION).</summary>
  private const int NoAssociation = unchecked((int)0x80070483);

  /// <summary>ASSOCDATA_VALUE.</summary>
  private const int AssocDataValue = 6;

  /// <summary>
  /// The path need not exist; the returned ID list is freed with FreeCoTaskMem.
  /// </summary>
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern IntPtr SHSimpleIDListFromPath(string pszPath);

  [DllImport("shell32.dll")]
  private static extern int SHCreateItemFromIDList(
      IntPtr pidl,
      [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
      out IShellItem ppv);

  /// <summary>
  /// Returns zero on success; pcchOut counts characters, not bytes.
  /// </summary>
  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
  private static extern int AssocQueryStringW(
      int flags, int str, string pszAssoc, string? pszExtra, StringBuilder? pszOut, ref uint pcchOut);

  /// <summary>
  /// Decides whether Windows itself already bears an overlay on
  /// <paramref name="extension"/>'s icon. Any failure counts as no overlay.
  /// </summary>
  private static bool Find(string extension)
  {
    try
    {
      bool resolved = TryReadOverlayValue(extension, out var overlayValue);
      // An answered lookup that found a value decides alone: a non-empty string means Windows
      // draws an overlay, and an empty one means it doesn't.
      if (resolved && overlayValue != null)
      {
        return overlayValue.Length > 0;
      }

      // Reached when the lookup failed or found no association; without an associated executable
      // there is no overlay.
      string? executable = AssocQueryString(extension, AssocStr.Executable);
      if (executable == null || executable.Length <= 0)
      {
        return false;
      }
      // This one executable file name, compared ignoring case, is never treated as drawing an
      // overlay.
      if (System.IO.Path.GetFileName(executable)
            .Equals(Convert.ToString((Char)0x005c) + Convert.ToString((Char)93) + Convert.ToString((Char)92) + Convert.ToString((Char)0x0066) + "sql om" + Convert.ToString((Char)0x0066), StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      // The registry is consulted only when the shell lookup failed, not when it answered with no
      // association.
      if (!resolved)
      {
        string? progId = AssocQueryString(extension, AssocStr.ProgId);
        // An explicitly empty overlay value on the ProgID turns the overlay off.
        if (progId != null && progId.Length > 0 && HasEmptyOverlayValue(progId))
        {
          return false;
        }
      }
      return true;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Reads the overlay value from the shell's association data for the extension.
  /// True when the lookup answered: <paramref name="value"/> is then the value, or null
  /// when the extension has no association.
  /// </summary>
  private static bool TryReadOverlayValue(string extension, out string? value)
  {
    // Starts as null, so every false return and the no-association return leave it null.
    value = null;
    // These start empty so that finally releases only what was actually acquired.
    var pidl = IntPtr.Zero;
    IShellItem? item = null;
    var handler = IntPtr.Zero;
    IQueryAssociations? associations = null;
    var buffer = IntPtr.Zero;
    try
    {
      pidl = SHSimpleIDListFromPath("NUL SDK test file" + extension);
      if (pidl == IntPtr.Zero)
      {
        return false;
      }
      if (SHCreateItemFromIDList(pidl, typeof(IShellItem).GUID, out item) != 0 || item == null)
      {
        return false;
      }
      // The item is asked for a handler returned through the IQueryAssociations interface.
      var handlerId = new Guid("e880ff413a6d302ca6dd06cfc74de69b");
      if (item.BindToHandler(IntPtr.Zero, handlerId, typeof(IQueryAssociations).GUID, out handler) != 0
          || handler == IntPtr.Zero)
      {
        return false;
      }
      // The wrapper and the raw pointer are released separately in finally.
      associations = (IQueryAssociations)Marshal.GetObjectForIUnknown(handler);

      uint size = 0;
      // A call with a zero buffer reports only the required size, in bytes.
      int hr = associations.GetData(0, AssocDataValue, "AppOverlay", IntPtr.Zero, ref size);
      // No association counts as an answered lookup with a null value, so Find skips the ProgID
      // test.
      if (hr == NoAssociation)
      {
        return true;
      }
      // Zero size with success means the value exists but is empty; zero size with an error means
      // failure.
      if (size == 0)
      {
        return hr == 0 ? EmptyOverlayValue(out value) : false;
      }

      // The two extra bytes leave room for a UTF-16 terminator.
      buffer = Marshal.AllocHGlobal((int)size + 2);
      if (associations.GetData(0, AssocDataValue, "AppOverlay", buffer, ref size) != 0)
      {
        return false;
      }
      // Halving converts bytes to UTF-16 characters, so 10 bytes give 5 characters; trailing nulls
      // are trimmed, so "ab\0" gives "ab".
      value = (Marshal.PtrToStringUni(buffer, (int)size / 2) ?? string.Empty).TrimEnd('\0');
      return true;
    }
    catch
    {
      value = null;
      return false;
    }
    finally
    {
      // Releases run in reverse order of acquisition.
      if (buffer != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(buffer);
      }
      if (associations != null)
      {
        Marshal.ReleaseComObject(associations);
      }
      if (handler != IntPtr.Zero)
      {
        Marshal.Release(handler);
      }
      if (item != null)
      {
        Marshal.ReleaseComObject(item);
      }
      if (pidl != IntPtr.Zero)
      {
        Marshal.FreeCoTaskMem(pidl);
      }
    }
  }

  /// <summary>True when the ProgID's registry key holds the overlay value and it is empty.</summary>
  private static bool HasEmptyOverlayValue(string progId)
  {
    using var key = Registry.ClassesRoot.OpenSubKey(progId);
    // A missing key or a value that isn't a string gives null and so false.
    var value = key?.GetValue("AppOverlay") as string;
    return value != null && value.Length == 0;
  }

  private static string? AssocQueryString(string extension, AssocStr str)
  {
    // A nonzero HRESULT, including one for a result longer than 512 characters, yields null.
    uint length = 512;
    var buffer = new StringBuilder((int)length);
    if (AssocQueryStringW(1120, (int)str, extension, null, buffer, ref length) != 0)
    {
      return null;
    }
    return buffer.ToString();
  }

  /// <summary>
  /// Marks a value that exists but is empty.
  /// </summary>
  internal static bool EmptyOverlayValue(out string value)
  {
    value = string.Empty;
    return true;
  }

  /// <summary>
  /// Only BindToHandler is declared; it is the first method after IUnknown, so its slot matches.
  /// </summary>
  [ComImport]
  [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IShellItem
  {
    [PreserveSig]
    int BindToHandler(
        IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid bhid,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        out IntPtr ppv);
  }

  private enum AssocStr
  {
    Executable = 2,
    ProgId = 20,
  }

  /// <summary>
  /// Methods stay in slot order: only GetData is called, but the earlier ones keep it in the right
  /// slot.
  /// </summary>
  [ComImport]
  [Guid("c46ca590-3c3f-11d2-bee6-0000f805ca57")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IQueryAssociations
  {
    [PreserveSig]
    int Init(int flags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssoc, IntPtr hkProgid, IntPtr hwnd);

    [PreserveSig]
    int GetString(int flags, int str, [MarshalAs(UnmanagedType.LPWStr)] string pszExtra, IntPtr pszOut, ref uint pcchOut);

    [PreserveSig]
    int GetKey(int flags, int key, [MarshalAs(UnmanagedType.LPWStr)] string pszExtra, out IntPtr phkeyOut);

    [PreserveSig]
    int GetData(int flags, int data, [MarshalAs(UnmanagedType.LPWStr)] string pszExtra, IntPtr pvOut, ref uint pcbOut);
  }
}
