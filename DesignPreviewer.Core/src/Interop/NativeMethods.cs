/*
 * Windows declarations GdiPlusDecoder and DecodedBitmap call: the flat GDI+ API (gdiplus.dll),
 * GetDIBits and DeleteObject (gdi32.dll), the screen DC (user32.dll) and SHCreateMemStream
 * (shlwapi.dll), with the structs they take, laid out as the Windows headers declare them. Every
 * GDI+ call returns a GpStatus, where 0 is Ok. On other systems these libraries are missing, so
 * every call throws DllNotFoundException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DesignPreviewer.Core.Interop;

internal static class NativeMethods
{
    /// <summary>GdiplusStartupInput; GdiplusVersion must be 1.</summary>
    public struct GdiplusStartupInput
    {
        public uint GdiplusVersion;
        public IntPtr DebugEventCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }

    /// <summary>GDI+ BitmapData, filled by GdipBitmapLockBits.</summary>
    public struct BitmapData
    {
        public uint Width;
        public uint Height;
        public int Stride;
        public int PixelFormat;
        public IntPtr Scan0;
        public UIntPtr Reserved;
    }

    /// <summary>BITMAPINFOHEADER.</summary>
    public struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>BITMAPINFO: the header and its one-entry RGBQUAD colour table.</summary>
    public struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public uint Colors;
    }

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdiplusStartup(out IntPtr token, ref GdiplusStartupInput input, IntPtr output);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipCreateBitmapFromStream([MarshalAs(UnmanagedType.Interface)] IStream stream, out IntPtr bitmap);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipCreateBitmapFromHBITMAP(IntPtr hbm, IntPtr hpal, out IntPtr bitmap);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, IntPtr scan0, out IntPtr bitmap);

    /// <summary>Background is an ARGB value; -1 is opaque white.</summary>
    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipCreateHBITMAPFromBitmap(IntPtr bitmap, out IntPtr hbmReturn, int background);

    [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int GdipSaveImageToFile(IntPtr image, string filename, ref Guid clsidEncoder, IntPtr encoderParams);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipGetImageWidth(IntPtr image, out uint width);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipGetImageHeight(IntPtr image, out uint height);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipDisposeImage(IntPtr image);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipGetImageGraphicsContext(IntPtr image, out IntPtr graphics);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipDeleteGraphics(IntPtr graphics);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipSetInterpolationMode(IntPtr graphics, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipSetPixelOffsetMode(IntPtr graphics, int mode);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipDrawImageRectI(IntPtr graphics, IntPtr image, int x, int y, int width, int height);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipDrawImageRectRectI(IntPtr graphics, IntPtr image,
        int dstx, int dsty, int dstwidth, int dstheight, int srcx, int srcy, int srcwidth, int srcheight,
        int srcUnit, IntPtr imageAttributes, IntPtr callback, IntPtr callbackData);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipBitmapLockBits(IntPtr bitmap, ref GpRect rect, uint flags, int format, ref BitmapData lockedBitmapData);

    [DllImport("gdiplus.dll", ExactSpelling = true)]
    public static extern int GdipBitmapUnlockBits(IntPtr bitmap, ref BitmapData lockedBitmapData);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(IntPtr ho);

    /// <summary>Returns the number of scan lines copied, 0 on failure.</summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint cLines, byte[] lpvBits, ref BitmapInfo lpbmi, uint usage);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    /// <summary>
    /// A COM IStream over a copy of the first <paramref name="length"/> bytes, or null when
    /// SHCreateMemStream cannot allocate it.
    /// </summary>
    public static IStream? CreateMemoryStream(byte[] data, int length) => SHCreateMemStream(data, (uint)length);

    [DllImport("shlwapi.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Interface)]
    private static extern IStream? SHCreateMemStream(byte[] pInit, uint cbInit);
}
