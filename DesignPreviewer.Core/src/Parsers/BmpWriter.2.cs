/*
 * Builds complete BMP files in memory. FromRgb24TopDown writes both headers itself and reorders
 * packed RGB pixels into padded bottom-up BGR rows. FromDib checks an existing DIB header, works
 * out where its pixels start after the header and palette, and prepends only a file header. Both
 * use the little-endian writers, which advance a shared running offset.
 */
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

/// <summary>将自上而下的 RGB24 或 CorelDRAW 内嵌 DIB 写成 Shell 可解码的 BMP。</summary>
public static class BmpWriter
{
    public static byte[] FromRgb24TopDown(int width, int height, byte[] rgbTopDown)
    {
        // Each BMP row is padded to a multiple of 4 bytes, so width 5 gives 15 bytes rounded up to
        // 16. The source must be packed: width * height * 3 bytes with no padding.
        var rowSize = (width * 3 + 3) / 4 * 4;
        var pixelDataSize = rowSize * height;
        var fileSize = 14 + 40 + pixelDataSize;
        var bmp = new byte[fileSize];
        var offset = 0;

        bmp[offset++] = (byte)'B';
        bmp[offset++] = (byte)'M';
        WriteUInt32LittleEndian(bmp, ref offset, (uint)fileSize);
        WriteUInt16LittleEndian(bmp, ref offset, 0);
        WriteUInt16LittleEndian(bmp, ref offset, 0);
        WriteUInt32LittleEndian(bmp, ref offset, 14 + 40);
        WriteUInt32LittleEndian(bmp, ref offset, 40);
        WriteInt32LittleEndian(bmp, ref offset, width);
        // A positive height marks the rows as stored bottom-up, which is why the copy loop
        // reverses the row order.
        WriteInt32LittleEndian(bmp, ref offset, height);
        WriteUInt16LittleEndian(bmp, ref offset, 1);
        WriteUInt16LittleEndian(bmp, ref offset, 24);
        WriteUInt32LittleEndian(bmp, ref offset, 0);
        WriteUInt32LittleEndian(bmp, ref offset, (uint)pixelDataSize);
        WriteInt32LittleEndian(bmp, ref offset, 0);
        WriteInt32LittleEndian(bmp, ref offset, 0);
        WriteUInt32LittleEndian(bmp, ref offset, 0);
        WriteUInt32LittleEndian(bmp, ref offset, 0);

        for (var row = 0; row < height; row++)
        {
            // Output row 0 is the bottom image row, so it takes source row height-1. Pad bytes
            // need no write because the new array is zero-filled, and R and B are swapped because
            // BMP stores BGR.
            var src = ((height - 1 - row) * width) * 3;
            var dst = 14 + 40 + row * rowSize;
            for (var x = 0; x < width; x++)
            {
                var r = rgbTopDown[src + x * 3];
                var g = rgbTopDown[src + x * 3 + 1];
                var b = rgbTopDown[src + x * 3 + 2];
                bmp[dst + x * 3] = b;
                bmp[dst + x * 3 + 1] = g;
                bmp[dst + x * 3 + 2] = r;
            }
        }

        return bmp;
    }

    /// <summary>
    /// 给以 <c>BITMAPINFOHEADER</c>（或 V4/V5 头）开头的 DIB 加上 BITMAPFILEHEADER，
    /// 即可让 Shell 解码。
    /// </summary>
    public static byte[]? FromDib(byte[] dib, int offset, int length)
    {
        if (offset < 0 || length < 40 || offset + length > dib.Length)
        {
            return null;
        }

        var span = dib.AsSpan(offset, length);
        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(span[..4]);
        // Only the 40, 108 and 124-byte headers are accepted, which correspond to the info, V4 and
        // V5 headers.
        if (headerSize is not (40 or 108 or 124) || headerSize > length)
        {
            return null;
        }

        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(14, 2));
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(16, 4));
        var colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(32, 4));

        // Palettized images (8 bits or fewer) carry colorsUsed entries, or 2^bitCount entries when
        // colorsUsed is 0. For example, 8 bpp with colorsUsed 0 gives 256 entries, or 1024 bytes.
        var paletteEntries = bitCount switch
        {
            <= 8 => colorsUsed != 0 ? (int)colorsUsed : 1 << bitCount,
            _ => 0,
        };
        // Compression 3 with a plain 40-byte header is followed by three 4-byte bit masks, which
        // are counted here as three extra palette entries.
        if (compression == 3 && headerSize == 40)
        {
            paletteEntries += 3;
        }

        var paletteSize = (long)paletteEntries * 4;
        var dataOffset = 14 + headerSize + paletteSize;
        // A colorsUsed value too large for int turns negative and is caught by the sign test. The
        // data offset must also fall inside the output. For example, 24-bit pixels with a 40-byte
        // header give offset 54.
        if (paletteSize < 0 || dataOffset > 14 + length)
        {
            return null;
        }

        var output = new byte[14 + length];
        var w = 0;
        output[w++] = (byte)'B';
        output[w++] = (byte)'M';
        WriteUInt32LittleEndian(output, ref w, (uint)output.Length);
        WriteUInt16LittleEndian(output, ref w, 0);
        WriteUInt16LittleEndian(output, ref w, 0);
        WriteUInt32LittleEndian(output, ref w, (uint)dataOffset);
        Buffer.BlockCopy(dib, offset, output, 14, length);
        return output;
    }

    private static void WriteUInt32LittleEndian(byte[] target, ref int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(target.AsSpan(offset, 4), value);
        offset += 4;
    }

    private static void WriteInt32LittleEndian(byte[] target, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(offset, 4), value);
        offset += 4;
    }

    private static void WriteUInt16LittleEndian(byte[] target, ref int offset, ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(target.AsSpan(offset, 2), value);
        offset += 2;
    }
}
