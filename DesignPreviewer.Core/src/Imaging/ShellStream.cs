using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Opens a file as a read-only COM IStream through the shell, without denying other
/// processes read or write access.
/// </summary>
public static class ShellStream
{
    /// <summary>
    /// Returns null when the shell cannot open the file.
    /// </summary>
    public static IStream OpenFile(string path) =>
        SHCreateStreamOnFileEx(path, STGM_READ | STGM_SHARE_DENY_NONE, 0,
                               create: false, templateHandle: IntPtr.Zero, out var stream) == 0
            ? stream
            : null;

    /// <summary>
    /// Read access is the zero mode, so only the sharing flag contributes bits.
    /// </summary>
    private const uint STGM_READ = 0;
    /// <summary>
    /// Deny-none lets an editor keep the file open for writing while the preview reads it.
    /// </summary>
    private const uint STGM_SHARE_DENY_NONE = 0x40;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateStreamOnFileEx(string path, uint mode, uint attributes,
        [MarshalAs(UnmanagedType.Bool)] bool create, IntPtr templateHandle, out IStream stream);
}
