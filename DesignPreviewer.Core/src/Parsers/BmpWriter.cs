/*
 * Assembles BMP files byte by byte in little-endian order through the three Write overloads, which
 * all advance one shared offset. FromRgb24TopDown writes both headers and converts RGB pixels into
 * padded, bottom-up BGR rows. FromDib only works out where the pixels start in an existing DIB and
 * prepends the file header in front of it.
 */
using System;
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Builds standalone Windows BMP files: from 24-bit RGB rows, or by prepending the 14-byte
/// BITMAPFILEHEADER to an in-memory DIB.
/// </summary>
public static class BmpWriter
{
    /// <summary>Pack 24-bit RGB rows (row 0 = top of image) into a 54-byte-header BMP.</summary>
    public static byte[] FromRgb24TopDown(int width, int height, byte[] rgbTopDown)
    {
        // Rows are padded to a multiple of 4 bytes, so for width 5 the 15 bytes round up to 16.
        // The input must hold width*height*3 unpadded bytes.
        int stride = (width * 3 + 3) & ~3;
        int dataSize = stride * height;
        int total = 54 + dataSize;

        var bmp = new byte[total];
        int o = 0;
        bmp[o++] = 0x42; bmp[o++] = 0x4D; // "BM"
        Write(bmp, ref o, (uint)total);
        Write(bmp, ref o, (ushort)0);
        Write(bmp, ref o, (ushort)0);
        // Pixel data starts right after the 14-byte file header and the 40-byte info header.
        Write(bmp, ref o, 54u);
        // BITMAPINFOHEADER
        Write(bmp, ref o, 40u);
        Write(bmp, ref o, width);
        Write(bmp, ref o, height);
        Write(bmp, ref o, (ushort)1);
        Write(bmp, ref o, (ushort)24);
        Write(bmp, ref o, 0u); // BI_RGB
        Write(bmp, ref o, (uint)dataSize);
        // Both resolution fields and both palette counts are written as zero.
        Write(bmp, ref o, 0);
        Write(bmp, ref o, 0);
        Write(bmp, ref o, 0u);
        Write(bmp, ref o, 0u);

        // A positive height marks bottom-up storage; for height 3, output row 0 is filled from
        // input row 2.
        for (int y = 0; y < height; y++)
        {
            int srcRow = (height - 1 - y) * width * 3; // bottom-up storage
            int dst = 54 + y * stride;
            for (int x = 0; x < width; x++)
            {
                byte r = rgbTopDown[srcRow + x * 3];
                byte g = rgbTopDown[srcRow + x * 3 + 1];
                byte b = rgbTopDown[srcRow + x * 3 + 2];
                bmp[dst + x * 3] = b;     // BGR
                bmp[dst + x * 3 + 1] = g;
                bmp[dst + x * 3 + 2] = r;
            }
        }
        return bmp;
    }

    /// <summary>Wrap an existing BITMAPINFOHEADER-based DIB (no file header) into a full BMP.</summary>
    public static byte[]? FromDib(byte[] dib, int offset, int length)
    {
        // The DIB must hold at least a 40-byte info header within the given range.
        if (offset < 0 || length < 40 || offset + length > dib.Length) return null;
        var span = dib.AsSpan(offset, length);
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(0, 4));
        // Only info header sizes 40, 108 and 124 are accepted, and the header must fit within
        // length.
        if (headerSize is 40 or 108 or 124 && headerSize <= (uint)length) { } else return null;

        ushort bpp = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(14, 2));
        uint compression = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(16, 4));
        uint colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(32, 4));
        // A palette exists only at 8 bpp or less; at 4 bpp with colorsUsed 0 it has 16 entries of
        // 4 bytes each.
        int clutSize = bpp <= 8 ? (colorsUsed != 0 ? (int)colorsUsed : 1 << bpp) : 0;
        if (compression == 3 && headerSize == 40) clutSize += 3; // BI_BITFIELDS adds masks
        // The pixel offset is the 14-byte file header plus the info header plus the palette; a
        // 40-byte header at 8 bpp with 256 colours gives 14 + 40 + 1024 = 1078.
        long pixelsOffset = 14 + headerSize + clutSize * 4L;
        if (clutSize < 0 || pixelsOffset > 14 + length) return null;

        var bmp = new byte[14 + length];
        int o = 0;
        bmp[o++] = 0x42; bmp[o++] = 0x4D; // "BM"
        Write(bmp, ref o, (uint)bmp.Length);
        Write(bmp, ref o, (ushort)0);
        Write(bmp, ref o, (ushort)0);
        Write(bmp, ref o, (uint)pixelsOffset);
        // The DIB bytes are copied unchanged after the file header.
        Buffer.BlockCopy(dib, offset, bmp, 14, length);
        return bmp;
    }

    static void Write(byte[] b, ref int o, uint v) { BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o, 4), v); o += 4; }
    static void Write(byte[] b, ref int o, int v) { BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o, 4), v); o += 4; }
    static void Write(byte[] b, ref int o, ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o, 2), v); o += 2; }
}
