/*
 * Builds a PNG file from top-down RGBA rows: the signature, an IHDR chunk for 8-bit RGBA, one
 * IDAT chunk holding the zlib-compressed rows, each led by filter type 0, and an empty IEND chunk.
 * Every chunk ends with the CRC-32 of its type and data.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;

namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Writes pixel rows as PNG files.
/// </summary>
public static class PngWriter
{
    static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Encodes <paramref name="width"/> x <paramref name="height"/> pixels of 8-bit RGBA, given
    /// top row first with 4 bytes a pixel, as a PNG with colour type 6.
    /// </summary>
    public static byte[] FromRgba(int width, int height, byte[] rgba)
    {
        int rowBytes = width * 4;
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4, 4), height);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 6;  // colour type RGBA; compression, filter and interlace stay 0

        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0); // filter type None
                z.Write(rgba, y * rowBytes, rowBytes);
            }
        }

        var png = new MemoryStream();
        png.Write(Signature);
        WriteChunk(png, "IHDR"u8, ihdr);
        WriteChunk(png, "IDAT"u8, idat.ToArray());
        WriteChunk(png, "IEND"u8, []);
        return png.ToArray();
    }

    /// <summary>Writes the length, type, data and the CRC-32 over type and data.</summary>
    static void WriteChunk(Stream output, ReadOnlySpan<byte> type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        var crc = new Crc32();
        crc.Append(type);
        crc.Append(data);
        output.Write(type);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc.GetCurrentHashAsUInt32());
        output.Write(word);
    }
}
