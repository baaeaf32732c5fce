/*
 * Builds a multi-size .ico file from an image file on disk. For each entry in Sizes, RenderFit
 * loads the file again, centres it on a square canvas and reads the pixels back as top-down BGRA.
 * ToBmpFrame wraps each result as a 32-bit bottom-up DIB with an AND mask, and WriteIco writes the
 * directory followed by the frames. GDI+ startup comes from GdiPlusDecoder.EnsureStarted, while
 * the drawing calls go through the nested GdiPlus declarations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DesignPreviewer.Core.Imaging;

public static class IconBuilder
{
    private const int PixelFormat32BppArgb = 2498570;
    private const uint LockModeRead = 1u;
    private const int InterpolationModeHighQualityBicubic = 7;
    private const int PixelOffsetModeHighQuality = 4;
    private const int SmoothingModeAntiAlias = 4;

    /// <summary>
    /// Frame sizes in pixels, written in this order; 256 is the largest size an ICO directory entry
    /// can state.
    /// </summary>
    private static readonly int[] Sizes = [16, 24, 32, 48, 64, 128, 256];

    /// <summary>
    /// Succeeds only if every size renders; one failed render returns false before the output file
    /// is created, and exceptions while writing also yield false.
    /// </summary>
    public static bool Build(string sourceImagePath, string outputIcoPath)
    {
        try
        {
            var images = new List<(int Size, byte[] Frame)>();
            foreach (var size in Sizes)
            {
                var bgra = RenderFit(sourceImagePath, size);
                if (bgra is null) return false;
                images.Add((size, ToBmpFrame(size, bgra)));
            }

            WriteIco(images, outputIcoPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[]? RenderFit(string sourcePath, int canvas)
    {
        IntPtr image = IntPtr.Zero, target = IntPtr.Zero, graphics = IntPtr.Zero;
        try
        {
            // GDI+ must be running before any flat-API call; this class relies on the startup done
            // by GdiPlusDecoder.
            if (!GdiPlusDecoder.EnsureStarted()) return null;
            if (GdiPlus.GdipCreateBitmapFromFile(sourcePath, out image) != 0 || image == IntPtr.Zero) return null;
            if (GdiPlus.GdipGetImageWidth(image, out uint imageWidth) != 0) return null;
            if (GdiPlus.GdipGetImageHeight(image, out uint imageHeight) != 0) return null;
            if (imageWidth == 0 || imageHeight == 0) return null;
            if (GdiPlus.GdipCreateBitmapFromScan0(canvas, canvas, 0, PixelFormat32BppArgb, IntPtr.Zero, out target) != 0) return null;
            if (GdiPlus.GdipGetImageGraphicsContext(target, out graphics) != 0) return null;
            GdiPlus.GdipSetInterpolationMode(graphics, InterpolationModeHighQualityBicubic);
            GdiPlus.GdipSetPixelOffsetMode(graphics, PixelOffsetModeHighQuality);
            GdiPlus.GdipSetSmoothingMode(graphics, SmoothingModeAntiAlias);
            // Fits the longer side to the canvas and centres the shorter one: a 300x150 source at
            // 48 gives 48x24 drawn at (0, 12).
            double scale = canvas / (double)Math.Max(imageWidth, imageHeight);
            int fittedWidth = Math.Max(1, (int)Math.Round(imageWidth * scale));
            int fittedHeight = Math.Max(1, (int)Math.Round(imageHeight * scale));
            if (GdiPlus.GdipDrawImageRectI(graphics, image, (canvas - fittedWidth) / 2, (canvas - fittedHeight) / 2, fittedWidth, fittedHeight) != 0) return null;
            return ReadBgra(target, canvas);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (graphics != IntPtr.Zero) GdiPlus.GdipDeleteGraphics(graphics);
            if (target != IntPtr.Zero) GdiPlus.GdipDisposeImage(target);
            if (image != IntPtr.Zero) GdiPlus.GdipDisposeImage(image);
        }
    }

    /// <summary>
    /// Copies row by row because Stride may exceed size * 4; the result is packed at size * 4 bytes
    /// per row, top row first.
    /// </summary>
    private static byte[]? ReadBgra(IntPtr bitmap, int size)
    {
        var rect = new GdiPlus.GpRect { X = 0, Y = 0, Width = size, Height = size };
        var data = default(GdiPlus.BitmapData);
        if (GdiPlus.GdipBitmapLockBits(bitmap, ref rect, LockModeRead, PixelFormat32BppArgb, ref data) != 0) return null;
        try
        {
            var pixels = new byte[size * size * 4];
            for (var y = 0; y < size; y++)
                Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, y * size * 4, size * 4);
            return pixels;
        }
        finally
        {
            GdiPlus.GdipBitmapUnlockBits(bitmap, ref data);
        }
    }

    private static byte[] ToBmpFrame(int size, byte[] bgra)
    {
        // AND-mask rows hold one bit per pixel, padded to 4 bytes: size 24 needs 3 bytes and gets
        // 4, so the mask is 96 bytes.
        var maskStride = ((size + 31) / 32) * 4;
        var maskBytes = maskStride * size;
        using var buffer = new MemoryStream(40 + bgra.Length + maskBytes);
        using (var writer = new BinaryWriter(buffer))
        {
            // BITMAPINFOHEADER fields in order. The height is doubled because an icon frame's
            // height covers the colour image and the AND mask together.
            writer.Write(40);
            writer.Write(size);
            writer.Write(size * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0); // BI_RGB
            writer.Write(bgra.Length);
            // Resolution and palette fields are left at zero.
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            // Rows are stored bottom-up.
            for (var r = size - 1; r >= 0; r--)
                writer.Write(bgra, r * size * 4, size * 4);
            writer.Write(new byte[maskBytes]); // all-clear AND mask; alpha carries transparency.
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Writes the header (reserved 0, type 1 for icon, count), then one 16-byte entry per frame,
    /// then the frames in the same order so each entry's offset points at its own frame. With seven
    /// frames the first offset is 6 + 7 * 16 = 118.
    /// </summary>
    private static void WriteIco(List<(int Size, byte[] Frame)> images, string outputPath)
    {
        using var output = File.Create(outputPath);
        // BinaryWriter writes little-endian integers, as the ICO and BMP layouts require.
        using var writer = new BinaryWriter(output);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)images.Count);
        var frameOffset = 6 + (images.Count * 16);
        foreach (var image in images)
        {
            // A width or height byte of 0 stands for 256, which one byte can't hold.
            var encoded = image.Size >= 256 ? 0 : image.Size;
            writer.Write((byte)encoded);
            writer.Write((byte)encoded);
            // Colour count and the reserved byte are 0; planes 1 and 32 bits per pixel describe
            // the frames built by ToBmpFrame.
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(image.Frame.Length);
            writer.Write(frameOffset);
            frameOffset += image.Frame.Length;
        }

        foreach (var image in images)
        {
            writer.Write(image.Frame);
        }
    }

    /// <summary>
    /// P/Invoke declarations for the GDI+ flat API calls this class makes; each returns a GDI+
    /// status where 0 means success.
    /// </summary>
    private static class GdiPlus
    {
        [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromFile", CharSet = CharSet.Unicode)]
        public static extern int GdipCreateBitmapFromFile(string filename, out IntPtr bitmap);

        [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageWidth")]
        public static extern int GdipGetImageWidth(IntPtr image, out uint width);

        [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageHeight")]
        public static extern int GdipGetImageHeight(IntPtr image, out uint height);

        [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromScan0")]
        public static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, IntPtr scan0, out IntPtr bitmap);

        [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageGraphicsContext")]
        public static extern int GdipGetImageGraphicsContext(IntPtr image, out IntPtr graphics);

        [DllImport("gdiplus.dll", EntryPoint = "GdipSetInterpolationMode")]
        public static extern int GdipSetInterpolationMode(IntPtr graphics, int mode);

        [DllImport("gdiplus.dll", EntryPoint = "GdipSetPixelOffsetMode")]
        public static extern int GdipSetPixelOffsetMode(IntPtr graphics, int mode);

        [DllImport("gdiplus.dll", EntryPoint = "GdipSetSmoothingMode")]
        public static extern int GdipSetSmoothingMode(IntPtr graphics, int mode);

        [DllImport("gdiplus.dll", EntryPoint = "GdipDrawImageRectI")]
        public static extern int GdipDrawImageRectI(IntPtr graphics, IntPtr image, int x, int y, int width, int height);

        [DllImport("gdiplus.dll", EntryPoint = "GdipBitmapLockBits")]
        public static extern int GdipBitmapLockBits(IntPtr bitmap, ref GpRect rect, uint flags, int format, ref BitmapData data);

        [DllImport("gdiplus.dll", EntryPoint = "GdipBitmapUnlockBits")]
        public static extern int GdipBitmapUnlockBits(IntPtr bitmap, ref BitmapData data);

        [DllImport("gdiplus.dll", EntryPoint = "GdipDeleteGraphics")]
        public static extern int GdipDeleteGraphics(IntPtr graphics);

        [DllImport("gdiplus.dll", EntryPoint = "GdipDisposeImage")]
        public static extern int GdipDisposeImage(IntPtr image);

        /// <summary>
        /// Fields must mirror the native GpRect in order and type, since it is passed by reference
        /// to GDI+.
        /// </summary>
        public struct GpRect
        {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// Mirrors the native BitmapData layout; Scan0 and Stride describe the locked pixels and
        /// are valid only until GdipBitmapUnlockBits.
        /// </summary>
        public struct BitmapData
        {
            public int Width;
            public int Height;
            public int Stride;
            public int PixelFormat;
            public IntPtr Scan0;
            public IntPtr Reserved;
        }
    }
}
