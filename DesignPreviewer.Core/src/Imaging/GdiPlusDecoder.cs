/*
 * Wraps the GDI+ flat API to turn encoded image bytes into PNG files, sizes or GDI bitmap handles,
 * and to read an HBITMAP back as packed RGB. GDI+ is started lazily, once, through GdiplusToken,
 * and every GDI+ entry point checks that token first and returns false or null if startup failed.
 * DecodeToHBitmap is the main path. It decodes from an in-memory COM stream, may crop a uniform
 * border with ComputeContentRect, rescales, sharpens enlargements, stamps a badge and converts to
 * an HBITMAP. Badge images are loaded from embedded resources once per name, cached in StockMarks,
 * with their streams held in Streams.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

using DesignPreviewer.Core.Interop;

namespace DesignPreviewer.Core.Imaging;

public static class GdiPlusDecoder
{
    /// <summary>
    /// Lock-mode flags for GdipBitmapLockBits; UnsharpInPlace ORs them together to read and write
    /// back the same pixels.
    /// </summary>
    private const uint LockModeRead = 1u;
    private const uint LockModeWrite = 2u;
    private const int PixelFormat32BppArgb = 2498570;
    private const int UnitPixel = 2;
    /// <summary>
    /// Images whose shorter side is below this get no badge; at exactly 64, DrawBadge's minimum
    /// size of 28 plus its inset of 3 still fits.
    /// </summary>
    private const int MinBadgeSurface = 64;
    private const int BadgePercent = 34;
    private const int InterpolationModeHighQualityBilinear = 6;
    private const uint BiRgb = 0u;
    private const uint DibRgbColors = 0u;

    private static readonly Guid PngEncoderClsid = new("{557CF406-1A04-11D3-9A73-0000F81EF32E}");
    /// <summary>
    /// Lazy caches the outcome, including a failed startup as IntPtr.Zero, so startup is never
    /// retried and every later call reports failure.
    /// </summary>
    private static readonly Lazy<IntPtr> GdiplusToken = new(static () =>
    {
        NativeMethods.GdiplusStartupInput input = default;
        input.GdiplusVersion = 1u;
        input.DebugEventCallback = IntPtr.Zero;
        input.SuppressBackgroundThread = 0;
        input.SuppressExternalCodecs = 0;
        if (NativeMethods.GdiplusStartup(out IntPtr token, ref input, IntPtr.Zero) != 0)
            return IntPtr.Zero;
        return token;
    });

    public static bool EnsureStarted() => GdiplusToken.Value != IntPtr.Zero;

    /// <summary>
    /// Factory for StockMarks.GetOrAdd. Under contention GetOrAdd may call it more than once, but
    /// it only builds a Lazy. Only the stored Lazy has its Value read, so LoadStockMark runs once
    /// per resource name.
    /// </summary>
    private static readonly Func<string, Lazy<IntPtr>> StockMarkThunk = static path => new Lazy<IntPtr>(() => LoadStockMark(path), LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly ConcurrentDictionary<string, Lazy<IntPtr>> StockMarks = new();
    /// <summary>
    /// GDI+ may read from the stream a bitmap was created from for as long as the bitmap lives, so
    /// each cached badge's stream is kept referenced here.
    /// </summary>
    private static readonly ConcurrentBag<IStream> Streams = new();

    /// <summary>Saves a native HBITMAP (e.g. the shell thumbnail) as PNG.</summary>
    public static bool SaveHBitmapToPng(IntPtr hbitmap, string outputPath)
    {
        IntPtr image = IntPtr.Zero;
        try
        {
            // Only the GDI+ image wrapper is disposed; hbitmap stays owned by the caller. Any
            // nonzero status or exception yields false.
            if (GdiplusToken.Value == IntPtr.Zero) return false;
            if (NativeMethods.GdipCreateBitmapFromHBITMAP(hbitmap, IntPtr.Zero, out image) != 0 || image == IntPtr.Zero) return false;
            var clsid = PngEncoderClsid;
            return NativeMethods.GdipSaveImageToFile(image, outputPath, ref clsid, IntPtr.Zero) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (image != IntPtr.Zero) NativeMethods.GdipDisposeImage(image);
        }
    }

    /// <summary>
    /// Decodes the bytes in any format GDI+ reads and re-encodes them as PNG at outputPath; false
    /// on startup, stream, decode or save failure.
    /// </summary>
    public static bool ConvertToPng(byte[] imageBytes, string outputPath)
    {
        IntPtr image = IntPtr.Zero;
        try
        {
            if (GdiplusToken.Value == IntPtr.Zero) return false;
            var stream = NativeMethods.CreateMemoryStream(imageBytes, imageBytes.Length);
            if (stream is null) return false;
            if (NativeMethods.GdipCreateBitmapFromStream(stream, out image) != 0 || image == IntPtr.Zero) return false;
            var clsid = PngEncoderClsid;
            return NativeMethods.GdipSaveImageToFile(image, outputPath, ref clsid, IntPtr.Zero) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (image != IntPtr.Zero) NativeMethods.GdipDisposeImage(image);
        }
    }

    /// <summary>
    /// Decodes the whole image just to read its dimensions; null on any failure.
    /// </summary>
    public static (int Width, int Height)? GetImageSize(byte[] imageBytes)
    {
        IntPtr image = IntPtr.Zero;
        try
        {
            if (GdiplusToken.Value == IntPtr.Zero) return null;
            var stream = NativeMethods.CreateMemoryStream(imageBytes, imageBytes.Length);
            if (stream is null) return null;
            if (NativeMethods.GdipCreateBitmapFromStream(stream, out image) != 0 || image == IntPtr.Zero) return null;
            if (NativeMethods.GdipGetImageWidth(image, out uint rawWidth) != 0) return null;
            if (NativeMethods.GdipGetImageHeight(image, out uint rawHeight) != 0) return null;
            return ((int)rawWidth, (int)rawHeight);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (image != IntPtr.Zero) NativeMethods.GdipDisposeImage(image);
        }
    }

    /// <summary>
    /// The HBITMAP in the result belongs to the caller. Every intermediate GDI+ object is released
    /// in finally, with graphics contexts deleted before the images they draw on. A null
    /// targetSize, or one of zero or less, keeps the native size. Decode or conversion failures
    /// return null, while a failed resize or badge only skips that step.
    /// </summary>
    public static DecodedBitmap? DecodeToHBitmap(byte[] imageBytes, int? targetSize = null, FormatBadge? badge = null, bool sharpenEnlargement = false)
    {
        IntPtr image = IntPtr.Zero;
        IntPtr resizedImage = IntPtr.Zero;
        IntPtr resizedGraphics = IntPtr.Zero;
        IntPtr sourceGraphics = IntPtr.Zero;
        try
        {
            if (GdiplusToken.Value == IntPtr.Zero) return null;
            var stream = NativeMethods.CreateMemoryStream(imageBytes, imageBytes.Length);
            if (stream is null) return null;
            if (NativeMethods.GdipCreateBitmapFromStream(stream, out image) != 0 || image == IntPtr.Zero) return null;
            if (NativeMethods.GdipGetImageWidth(image, out uint rawWidth) != 0) return null;
            if (NativeMethods.GdipGetImageHeight(image, out uint rawHeight) != 0) return null;

            // These track the image that will be converted; they stay on the decoded image unless
            // the resize below fully succeeds.
            IntPtr workImage = image;
            int imageWidth = (int)rawWidth;
            int imageHeight = (int)rawHeight;

            if (targetSize is > 0 && rawWidth != 0 && rawHeight != 0)
            {
                var content = ComputeContentRect(image, (int)rawWidth, (int)rawHeight);
                // Fits the longer side of the content area to targetSize. For example, a 400x200
                // content area with targetSize 256 gives scale 0.64 and a 256x128 result. Cropping
                // and scaling happen in one draw that takes only the content rectangle as its
                // source.
                double scale = targetSize.Value / (double)Math.Max(content.Width, content.Height);
                int newWidth = Math.Max(1, (int)Math.Round(content.Width * scale));
                int newHeight = Math.Max(1, (int)Math.Round(content.Height * scale));
                const int InterpolationModeHighQualityBicubic = 7;
                const int PixelOffsetModeHighQuality = 4;
                // If the canvas or its context can't be created, the unscaled image is used; a
                // partly created canvas is still freed in finally.
                if (NativeMethods.GdipCreateBitmapFromScan0(newWidth, newHeight, 0, PixelFormat32BppArgb, IntPtr.Zero, out resizedImage) == 0
                    && NativeMethods.GdipGetImageGraphicsContext(resizedImage, out resizedGraphics) == 0)
                {
                    NativeMethods.GdipSetInterpolationMode(resizedGraphics, InterpolationModeHighQualityBicubic);
                    NativeMethods.GdipSetPixelOffsetMode(resizedGraphics, PixelOffsetModeHighQuality);
                    if (NativeMethods.GdipDrawImageRectRectI(resizedGraphics, image, 0, 0, newWidth, newHeight,
                        content.X, content.Y, content.Width, content.Height, UnitPixel, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        workImage = resizedImage;
                        imageWidth = newWidth;
                        imageHeight = newHeight;
                        // Sharpening strength grows with the enlargement and caps at 0.9: scale 2
                        // gives 0.35, scale 4 gives min(0.9, 1.05) = 0.9. Scales up to 1.25, and
                        // all reductions, are left unsharpened.
                        if (sharpenEnlargement && scale > 1.25)
                            UnsharpInPlace(resizedImage, newWidth, newHeight, Math.Min(0.9, 0.35 * (scale - 1.0)));
                    }
                }
            }

            // The badge is drawn after scaling and sharpening, so neither step blurs or sharpens
            // it.
            if (badge is not null && Math.Min(imageWidth, imageHeight) >= MinBadgeSurface)
            {
                // Reuses the resized canvas's context. When the resize was skipped or failed, a
                // new context is opened on the decoded image and deleted in finally.
                if (resizedGraphics != IntPtr.Zero && workImage == resizedImage)
                {
                    DrawBadge(resizedGraphics, imageWidth, imageHeight, badge);
                }
                else if (NativeMethods.GdipGetImageGraphicsContext(workImage, out sourceGraphics) == 0)
                {
                    DrawBadge(sourceGraphics, imageWidth, imageHeight, badge);
                }
            }

            // The last argument is the ARGB background for transparent pixels; -1 sets every
            // channel to 0xFF.
            if (NativeMethods.GdipCreateHBITMAPFromBitmap(workImage, out IntPtr bitmap, -1) != 0) return null;
            return new DecodedBitmap { Hbitmap = bitmap, Width = imageWidth, Height = imageHeight };
        }
        catch
        {
            return null;
        }
        finally
        {
            if (sourceGraphics != IntPtr.Zero) NativeMethods.GdipDeleteGraphics(sourceGraphics);
            if (resizedGraphics != IntPtr.Zero) NativeMethods.GdipDeleteGraphics(resizedGraphics);
            if (resizedImage != IntPtr.Zero) NativeMethods.GdipDisposeImage(resizedImage);
            if (image != IntPtr.Zero) NativeMethods.GdipDisposeImage(image);
        }
    }

    /// <summary>
    /// Finds the bounds of content on a uniform background so empty margins can be cropped. It
    /// returns the full rectangle when either side is under 32 pixels or the corner probes
    /// disagree. It also does so when no content row or column is found, or when the content
    /// already covers a third or more of the image.
    /// </summary>
    private static GpRect ComputeContentRect(IntPtr image, int width, int height)
    {
        var full = new GpRect { X = 0, Y = 0, Width = width, Height = height };
        if (width < 32 || height < 32) return full;

        var rect = new GpRect { X = 0, Y = 0, Width = width, Height = height };
        var data = default(NativeMethods.BitmapData);
        if (NativeMethods.GdipBitmapLockBits(image, ref rect, LockModeRead, PixelFormat32BppArgb, ref data) != 0)
            return full;
        try
        {
            // Probe points sit stripeWidth pixels in from each corner, e.g. 10 for a 960x480 image
            // (480 / 48).
            int stripeWidth = Math.Max(1, Math.Min(width, height) / 48);
            uint background = SampleColor(data, stripeWidth, stripeWidth);
            // All four probes must equal the background exactly, alpha included; only the interior
            // scan below uses the per-channel tolerance.
            if (SampleColor(data, width - 1 - stripeWidth, stripeWidth) != background
                || SampleColor(data, stripeWidth, height - 1 - stripeWidth) != background
                || SampleColor(data, width - 1 - stripeWidth, height - 1 - stripeWidth) != background)
                return full;

            // Counts, per row and per column, the pixels that differ from the background. The
            // stripeWidth band along every edge is not scanned, so its counts stay zero.
            var rowCounts = new int[height];
            var columnCounts = new int[width];
            for (var y = stripeWidth; y < height - stripeWidth; y++)
                for (var x = stripeWidth; x < width - stripeWidth; x++)
                    if (!ColorsClose(SampleColor(data, x, y), background))
                    {
                        rowCounts[y]++;
                        columnCounts[x]++;
                    }

            // A row counts as content when at least 3% of the width differs, e.g. 28 pixels for
            // width 960 (2880 / 100, truncated); columns use 3% of the height the same way.
            // Sparser rows and columns are ignored.
            int minRowMarked = Math.Max(1, width * 3 / 100);
            int minColumnMarked = Math.Max(1, height * 3 / 100);
            int top = FindMarkedStart(rowCounts, minRowMarked, ascending: true);
            int bottom = FindMarkedStart(rowCounts, minRowMarked, ascending: false);
            int left = FindMarkedStart(columnCounts, minColumnMarked, ascending: true);
            int right = FindMarkedStart(columnCounts, minColumnMarked, ascending: false);
            // A -1 from any scan means nothing was marked, so the full image is kept.
            if (top < 0 || bottom < top || left < 0 || right < left) return full;

            // Pads the bounds by 1/64 of the shorter side (7 for 480), clamped to the image edges.
            int fringe = Math.Max(1, Math.Min(width, height) / 64);
            left = Math.Max(0, left - fringe);
            top = Math.Max(0, top - fringe);
            right = Math.Min(width - 1, right + fringe);
            bottom = Math.Min(height - 1, bottom + fringe);

            var content = new GpRect { X = left, Y = top, Width = right - left + 1, Height = bottom - top + 1 };
            // Crops only small content: a 200x100 area on 960x480 covers about 4% and is returned,
            // while 33% or more keeps the full image.
            if ((double)content.Width * content.Height / ((double)width * height) >= .33)
                return full;

            return content;
        }
        catch
        {
            return full;
        }
        finally
        {
            // Reached only after a successful lock, since a failed lock returns before the try.
            NativeMethods.GdipBitmapUnlockBits(image, ref data);
        }
    }

    /// <summary>
    /// Clamped 3x3 unsharp mask over BGRA pixels. Runs after an upscale, only when sharpening
    /// of enlargements is requested.
    /// </summary>
    private static void UnsharpInPlace(IntPtr image, int width, int height, double amount)
    {
        // Images under 3 pixels on a side have no interior pixel to filter.
        if (width < 3 || height < 3 || amount <= 0) return;
        var rect = new GpRect { X = 0, Y = 0, Width = width, Height = height };
        var data = default(NativeMethods.BitmapData);
        if (NativeMethods.GdipBitmapLockBits(image, ref rect, LockModeRead | LockModeWrite, PixelFormat32BppArgb, ref data) != 0) return;
        try
        {
            int stride = data.Stride;
            // Treats the locked bits as height rows of Stride bytes. The blur reads from this
            // untouched copy, so every pixel is filtered from original neighbours rather than
            // already sharpened ones.
            byte[] buffer = new byte[stride * height];
            Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
            byte[] output = (byte[])buffer.Clone();
            // Amount becomes 8.8 fixed point: 0.35 gives 90, so (center - blurred) * 90 >> 8 adds
            // about 35% of the difference.
            int weight = (int)Math.Round(amount * 256);
            for (int y = 1; y < height - 1; y++)
            {
                int row = y * stride;
                // The outer one-pixel border is never visited and keeps its original values.
                for (int x = 1; x < width - 1; x++)
                {
                    int offset = row + x * 4;
                    // Only bytes 0-2 of each pixel (blue, green, red) are filtered; alpha at byte
                    // 3 is copied unchanged.
                    for (int c = 0; c < 3; c++)
                    {
                        int center = buffer[offset + c];
                        // Weights 1-2-1 / 2-4-2 / 1-2-1 sum to 16, hence the shift by 4.
                        int blurred = (buffer[offset - stride - 4 + c] + 2 * buffer[offset - stride + c] + buffer[offset - stride + 4 + c]
                            + 2 * buffer[offset - 4 + c] + 4 * center + 2 * buffer[offset + 4 + c]
                            + buffer[offset + stride - 4 + c] + 2 * buffer[offset + stride + c] + buffer[offset + stride + 4 + c]) >> 4;
                        // E.g. center 200, blurred 180, weight 90 gives 200 + (1800 >> 8) = 207.
                        // The shift floors negative values, so a difference of -20 subtracts 8,
                        // not 7, before clamping to 0-255.
                        int sharpened = center + ((center - blurred) * weight >> 8);
                        output[offset + c] = (byte)Math.Clamp(sharpened, 0, 255);
                    }
                }
            }

            Marshal.Copy(output, 0, data.Scan0, output.Length);
        }
        catch
        {
            // The bits are unlocked in the finally below.
        }
        finally
        {
            NativeMethods.GdipBitmapUnlockBits(image, ref data);
        }
    }

    /// <summary>
    /// Reads one pixel as a little-endian 32-bit value, so 32bpp ARGB data comes out as 0xAARRGGBB;
    /// x and y are not range-checked.
    /// </summary>
    private static uint SampleColor(NativeMethods.BitmapData data, int x, int y)
        => (uint)Marshal.ReadInt32(data.Scan0, y * data.Stride + x * 4);

    /// <summary>
    /// True when red, green and blue each differ by at most 12; alpha in the top byte is ignored.
    /// </summary>
    private static bool ColorsClose(uint left, uint right)
    {
        int deltaR = Math.Abs((int)((left >> 16) & 0xFF) - (int)((right >> 16) & 0xFF));
        int deltaG = Math.Abs((int)((left >> 8) & 0xFF) - (int)((right >> 8) & 0xFF));
        int deltaB = Math.Abs((int)(left & 0xFF) - (int)(right & 0xFF));
        return deltaR <= 12 && deltaG <= 12 && deltaB <= 12;
    }

    /// <summary>
    /// Scans from the front or the back and returns the first index whose count reaches minimum, so
    /// the descending scan yields the last marked index; -1 when none does.
    /// </summary>
    private static int FindMarkedStart(int[] counts, int minimum, bool ascending)
    {
        if (ascending)
        {
            for (var i = 0; i < counts.Length; i++)
                if (counts[i] >= minimum) return i;
        }
        else
        {
            for (var i = counts.Length - 1; i >= 0; i--)
                if (counts[i] >= minimum) return i;
        }
        return -1;
    }

    /// <summary>
    /// Size is 34% of the shorter side, clamped to 28-112, inset from the lower-right corner. For
    /// 256x128 that gives size 43 (128 * 34 / 100) and inset 4 (128 / 32). The badge then covers x
    /// 209-251 and y 81-123.
    /// </summary>
    private static void DrawBadge(IntPtr graphics, int width, int height, FormatBadge badge)
    {
        try
        {
            // A failed load is cached as IntPtr.Zero as well, so that badge name is skipped from
            // then on without retrying.
            var badgeImage = StockMarks.GetOrAdd(badge.ResourceName, StockMarkThunk).Value;
            if (badgeImage == IntPtr.Zero) return;
            int size = Math.Clamp(Math.Min(width, height) * BadgePercent / 100, 28, 112);
            int inset = Math.Max(3, Math.Min(width, height) / 32);
            int destX = width - inset - size;
            int destY = height - inset - size;
            // Skips rather than drawing partly off the canvas.
            if (destX < 0 || destY < 0) return;

            NativeMethods.GdipSetInterpolationMode(graphics, InterpolationModeHighQualityBilinear);
            NativeMethods.GdipDrawImageRectI(graphics, badgeImage, destX, destY, size, size);
        }
        catch
        {
            // A broken stock badge shouldn't abort an otherwise good decode; the thumbnail stays unbadged.
        }
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with a dot plus resourceName, ignoring
    /// case. Returns IntPtr.Zero on any failure. The stream is added to Streams only once the
    /// bitmap exists.
    /// </summary>
    private static IntPtr LoadStockMark(string resourceName)
    {
        try
        {
            var assembly = typeof(GdiPlusDecoder).Assembly;
            var resourceId = Array.Find(
                assembly.GetManifestResourceNames(),
                name => name.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
            if (resourceId is null) return IntPtr.Zero;
            using var input = assembly.GetManifestResourceStream(resourceId);
            if (input is null) return IntPtr.Zero;
            var data = new byte[input.Length];
            input.ReadExactly(data);
            var stream = NativeMethods.CreateMemoryStream(data, data.Length);
            if (stream is null) return IntPtr.Zero;
            if (NativeMethods.GdipCreateBitmapFromStream(stream, out IntPtr image) != 0) return IntPtr.Zero;
            Streams.Add(stream);
            return image;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Copies an HBITMAP out as tightly packed 24-bit RGB, top row first. The screen DC is used
    /// only for GetDIBits and is released in finally. Returns null if no DC is available or
    /// GetDIBits copies no lines.
    /// </summary>
    public static byte[]? GetRgb24TopDown(IntPtr hbitmap, int width, int height)
    {
        IntPtr dc = NativeMethods.GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) return null;
        try
        {
            NativeMethods.BitmapInfo info = default;
            // A negative Height requests a top-down DIB, so row 0 of dibBits is the top of the
            // image.
            info.Header = new NativeMethods.BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 24,
                Compression = BiRgb,
            };
            // DIB rows are padded to a multiple of 4 bytes: width 5 needs 15 bytes and gets a
            // stride of 16.
            var stride = ((width * 3) + 3) / 4 * 4;
            var dibBits = new byte[stride * height];
            if (NativeMethods.GetDIBits(dc, hbitmap, 0, (uint)height, dibBits, ref info, DibRgbColors) == 0)
                return null;

            var pixels = new byte[width * height * 3];
            // Drops the row padding and reorders each pixel from blue-green-red to red-green-blue.
            for (var y = 0; y < height; y++)
            {
                int sourceRow = y * stride;
                int targetRow = y * width * 3;
                for (var x = 0; x < width; x++)
                {
                    var blue = dibBits[sourceRow + (x * 3)];
                    var green = dibBits[sourceRow + (x * 3) + 1];
                    var red = dibBits[sourceRow + (x * 3) + 2];
                    pixels[targetRow + (x * 3)] = red;
                    pixels[targetRow + (x * 3) + 1] = green;
                    pixels[targetRow + (x * 3) + 2] = blue;
                }
            }
            return pixels;
        }
        finally
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, dc);
        }
    }
}
