/*
 * Holds a bitmap handle with its pixel size. Dispose passes Hbitmap to NativeMethods.DeleteObject,
 * so whoever disposes this owns the handle and must not use Hbitmap afterwards.
 */
using System;

namespace DesignPreviewer.Core.Imaging;

public sealed class DecodedBitmap : IDisposable
{
    /// <summary>Bitmap handle (HBITMAP).</summary>
    public required nint Hbitmap { get; init; }
    /// <summary>Pixel width of the decoded bitmap.</summary>
    public required int Width { get; init; }
    /// <summary>Pixel height of the decoded bitmap.</summary>
    public required int Height { get; init; }

    /// <summary>Release the unmanaged bitmap handle via <see cref="Interop.NativeMethods.DeleteObject"/>.</summary>
    public void Dispose() => Interop.NativeMethods.DeleteObject(Hbitmap);
}
