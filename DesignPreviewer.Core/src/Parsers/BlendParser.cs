/*
 * Decodes the thumbnail of a blend-format file by first turning a bounded prefix of the stream
 * into plain bytes. FindThumbnail then parses the file header and walks the block headers,
 * skipping REND blocks until it reaches a TEST block. DecodeTestBlock reorders that block's bottom-up RGBA
 * rows and passes them to PngWriter.FromRgba. If the walk runs off the end of a prefix that filled
 * its window completely, the whole process repeats from offset zero with the larger window.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using DesignPreviewer.Core.Compression;

namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Blender .blend thumbnail: a TEST block, reached after REND blocks, holds an RGBA image stored
/// bottom-up (flip). Plain, gzip and zstd files are read through a small prefix first and a larger
/// one when the blocks run past it.
/// </summary>
public static class BlendParser
{
    const int ZwindowDefault = 192 * 1024;     // first read window
    const int ZwindowLarge = 4_390_912;        // second read window
    const int MaxThumbAssumedSize = 4_390_912; // 128x128x4 = 65536; generous cap
    /// <summary>
    /// Any block other than REND or TEST ends the search, and the search also gives up after 64
    /// REND blocks.
    /// </summary>
    const int MaxScanBlocks = 64;

    public static bool IsBlend(ReadOnlySpan<byte> head)
    {
        if (IsUncompressed(head)) return true;
        // This is the zstd frame signature; ExtractThumbnail checks the same four bytes again to
        // choose its decoder.
        if (head.Length >= 4 && head[0] == 0x28 && head[1] == 0xB5 && head[2] == 0x2F && head[3] == 0xFD) return true;
        if (head.Length >= 2 && head[0] == 0x1F && head[1] == 0x8B) return true; // gzip
        return false;
    }

    static bool IsUncompressed(ReadOnlySpan<byte> data) => data.Length >= 7 && data.Slice(0, 7).SequenceEqual("BLENDER"u8);

    public static byte[]? ExtractThumbnail(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        var head = new byte[4];
        // Files shorter than four bytes give null; these first bytes choose the decoding path for
        // both passes.
        if (stream.Read(head, 0, 4) < 4) return null;
        stream.Seek(0, SeekOrigin.Begin);

        foreach (int window in new[] { ZwindowDefault, ZwindowLarge })
        {
            // Each pass restarts at offset zero, and in the gzip case a new GZipStream is built so
            // decompression also starts over.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] block;
            if (head[0] == 0x28 && head[1] == 0xB5 && head[2] == 0x2F && head[3] == 0xFD)
            {
                // Compressed input is read with 4 KiB of slack beyond the window, and the window
                // is passed to ZstdDecoder.Decompress as its second argument.
                block = ZstdDecoder.Decompress(ReadAtMost(stream, window + 4096), window);
            }
            else if (head[0] == 0x1F && head[1] == 0x8B)
            {
                // leaveOpen keeps the caller's stream open for the second pass after this
                // GZipStream is disposed.
                using var gz = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
                block = ReadAtMost(gz, window);
            }
            else
            {
                block = ReadAtMost(stream, window);
            }

            var hit = FindThumbnail(block, out bool truncated);
            // Retry with the larger window only when the blocks ran past a full window.
            if (!truncated || block.Length < window) return hit;
        }
        return null;
    }

    private static byte[] ReadAtMost(Stream stream, int max)
    {
        // The buffer starts at no more than 256 KiB and doubles up to max, so a short stream never
        // needs the full window allocated.
        var buf = new byte[Math.Min(max, 256 * 1024)];
        int total = 0;
        while (total < max)
        {
            if (total == buf.Length) Array.Resize(ref buf, Math.Min(max, buf.Length * 2));
            int n;
            // A decompressor that throws InvalidDataException on cut-off data ends the loop, and
            // the bytes read so far are returned.
            try { n = stream.Read(buf, total, buf.Length - total); }
            catch (InvalidDataException) { break; } // truncated compressed data: keep what we have
            if (n <= 0) break;
            total += n;
        }
        return buf.AsSpan(0, total).ToArray();
    }

    /// <summary>Scan an uncompressed .blend byte stream for a TEST thumbnail block.</summary>
    public static byte[]? FindThumbnail(ReadOnlySpan<byte> data)
        => FindThumbnail(data, out _);

    static byte[]? FindThumbnail(ReadOnlySpan<byte> data, out bool truncated)
    {
        truncated = false;
        // Only data that starts with the plain signature is parsed, so callers must decompress
        // first.
        if (!IsUncompressed(data)) return null;

        // 17-byte header "BLENDER17-" with 'v'/'V' at 12 and 64-bit block sizes, or the 12-byte
        // header "BLENDER" + pointer size ('_' = 4, '-' = 8) + 'v'/'V' + version.
        int pos;
        bool little;
        int blockHeaderSize;
        bool largeBlockHeader;
        // The 17-byte header form uses 32-byte block headers with a 64-bit size at offset 16. The
        // 12-byte form uses 16 bytes plus the pointer size, with a 32-bit size at offset 4; with
        // 8-byte pointers that gives 24-byte block headers.
        if (data.Length >= 17 && data[7] == '1' && data[8] == '7' && data[9] == '-')
        {
            little = data[12] == 'v';
            if (!little && data[12] != 'V') return null;
            pos = 17;
            blockHeaderSize = 32;
            largeBlockHeader = true;
        }
        else
        {
            if (data.Length < 12) return null;
            int ptrSize = data[7] == '-' ? 8 : data[7] == '_' ? 4 : 0;
            if (ptrSize == 0) return null;
            little = data[8] == 'v';
            if (!little && data[8] != 'V') return null;
            pos = 12;
            blockHeaderSize = 16 + ptrSize;
            largeBlockHeader = false;
        }

        for (int i = 0; i < MaxScanBlocks; i++)
        {
            // Running past the buffer sets truncated so the caller can retry with a larger window;
            // a malformed block returns null without setting it.
            if (pos + blockHeaderSize > data.Length) { truncated = true; return null; }
            var blockHead = data.Slice(pos, blockHeaderSize);
            var code = blockHead.Slice(0, 4);
            long size = largeBlockHeader ? ReadInt64(blockHead.Slice(16, 8), little) : ReadInt32(blockHead.Slice(4, 4), little);
            if (size < 0) return null;

            if (code.SequenceEqual("TEST"u8))
            {
                long dataOff = pos + blockHeaderSize;
                // A size below 8 cannot even hold the width and height.
                if (size < 8 || size > MaxThumbAssumedSize) return null;
                if (dataOff + size > data.Length) { truncated = true; return null; }
                return DecodeTestBlock(data.Slice((int)dataOff, (int)size), little);
            }
            if (!code.SequenceEqual("REND"u8)) return null;
            // For example, a REND block at offset 12 with a 24-byte header and a size of 72 moves
            // pos to 108.
            long next = pos + blockHeaderSize + size;
            if (next > data.Length) { truncated = true; return null; }
            pos = (int)next;
        }
        return null;
    }

    static byte[]? DecodeTestBlock(ReadOnlySpan<byte> d, bool little)
    {
        // The payload is width and height as 32-bit integers in the file's byte order, followed by
        // w*h*4 RGBA bytes; each side must be between 1 and 1024.
        int w = ReadInt32(d.Slice(0, 4), little);
        int h = ReadInt32(d.Slice(4, 4), little);
        if (w <= 0 || w > 1024 || h <= 0 || h > 1024) return null;
        long need = (long)w * h * 4;
        if (8 + need > d.Length) return null;
        var rgba = new byte[need];
        int rowBytes = w * 4;
        var src = d.Slice(8, (int)need);
        // Output row y takes source row h-1-y; for h = 128, output row 0 is source row 127.
        for (int y = 0; y < h; y++)
            src.Slice((h - 1 - y) * rowBytes, rowBytes).CopyTo(rgba.AsSpan(y * rowBytes));
        return PngWriter.FromRgba(w, h, rgba);
    }

    static int ReadInt32(ReadOnlySpan<byte> s, bool little) => little
        ? BinaryPrimitives.ReadInt32LittleEndian(s)
        : BinaryPrimitives.ReadInt32BigEndian(s);

    static long ReadInt64(ReadOnlySpan<byte> s, bool little) => little
        ? BinaryPrimitives.ReadInt64LittleEndian(s)
        : BinaryPrimitives.ReadInt64BigEndian(s);
}
