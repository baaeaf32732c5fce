/*
 * GDI+ integer rectangle (Gdiplus::Rect): left, top, width and height in pixels, in that order, as
 * GdipBitmapLockBits reads it.
 */
namespace DesignPreviewer.Core.Interop;

/// <summary>GDI+ Rect with integer coordinates.</summary>
internal struct GpRect
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
}
