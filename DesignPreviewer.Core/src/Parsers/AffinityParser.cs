/*
 * Finds a PNG that follows a "Thmb" marker, either in a byte buffer or in a seekable stream. The
 * stream overload first reads up to the last 8 MiB. Only when that finds nothing and the file is
 * larger than that window does it read up to the first 8 MiB. Both buffers go through FindPng,
 * which looks for the PNG signature near each marker. ReadPngLength then walks the chunks to IEND,
 * so the exact image length is known before the bytes are copied.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DesignPreviewer.Core.Parsers;

public static class AffinityParser
{
    /// <summary>
    /// Only the first four bytes are compared; a head shorter than four bytes returns false instead
    /// of throwing.
    /// </summary>
    public static bool IsAffinity(byte[] head)
        => head.Length >= 4 && head[0] == 0x00 && head[1] == 0xFF && head[2] == 0x4B && head[3] == 0x41;

    /// <summary>Finds a PNG that starts shortly after a "Thmb" marker.</summary>
    public static byte[] ExtractThumbnail(byte[] data)
        => FindPng(data);

    private static readonly byte[] ChunkThmb = "Thmb"u8.ToArray();
    private static readonly byte[] PngMagic = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] IendChunk = "IEND"u8.ToArray();
    /// <summary>
    /// Bounds both the size of any single chunk and the length of the whole extracted PNG.
    /// </summary>
    private const int MaxPngSize = 1 << 24; // 16 MiB defensive cap

    public static byte[]? ExtractThumbnail(Stream stream)
    {
        // Scan the last 8 MiB first, then the first 8 MiB.
        long total = stream.Length;
        if (total <= 0) return null;

        const int headWindow = 8 * 1024 * 1024;
        const int tailWindow = 8 * 1024 * 1024;
        int tailCount = (int)Math.Min(total, tailWindow);
        var tail = new byte[tailCount];
        // The stream must be seekable and report its Length; for a 20 MiB file the tail read
        // starts at 12 MiB.
        stream.Seek(total - tailCount, SeekOrigin.Begin);
        if (!ReadFully(stream, tail)) return null;
        var hit = FindPng(tail);
        // When the whole file fits in the tail buffer, a head pass would rescan the same bytes, so
        // the tail result is returned as it is.
        if (hit != null || total <= tailCount) return hit;

        var head = new byte[Math.Min(total, headWindow)];
        stream.Seek(0, SeekOrigin.Begin);
        if (!ReadFully(stream, head)) return null;
        return FindPng(head);
    }

    static byte[] FindPng(byte[] bytes)
    {
        int from = 0;
        // At most 16 markers are tried; a marker with no valid PNG near it moves the search to
        // just past that marker.
        for (int round = 0; round < 16; round++)
        {
            int at = IndexOf(bytes, ChunkThmb, from, bytes.Length);
            if (at < 0) return null;
            from = at + ChunkThmb.Length;
            int searchEnd = Math.Min(bytes.Length, from + 64);
            int pos = IndexOf(bytes, PngMagic, from, searchEnd);
            if (pos >= 0)
            {
                long len = ReadPngLength(bytes, pos);
                if (len > 0 && len <= MaxPngSize && pos + len <= bytes.Length)
                    return bytes.AsSpan(pos, (int)len).ToArray();
            }
        }
        return null;
    }

    static long ReadPngLength(byte[] bytes, int start)
    {
        long pos = start + PngMagic.Length;
        // Each chunk is a 4-byte length, 4-byte type, data and 4-byte CRC; an IEND chunk of size 0
        // adds 12 bytes, and the returned length counts from the signature start. A chunk that
        // runs past the buffer gives -1.
        for (int i = 0; i < 100_000; i++)
        {
            if (pos + 12 > bytes.Length) return -1;
            uint size = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan((int)pos, 4));
            if (size > MaxPngSize) return -1;
            long next = pos + 8 + size + 4;
            if (next > bytes.Length) return -1;
            if (bytes.AsSpan((int)pos + 4, 4).SequenceEqual(IendChunk)) return next - start;
            pos = next;
        }
        return -1;
    }

    static int IndexOf(byte[] bytes, byte[] pattern, int from, int limit)
    {
        // The limit is exclusive and the whole pattern must end before it, so the PNG signature
        // must lie entirely within 64 bytes after the marker.
        for (int i = from; i <= limit - pattern.Length; i++)
            if (bytes.AsSpan(i, pattern.Length).SequenceEqual(pattern))
                return i;
        return -1;
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            // A stream that ends early returns false, so a partly filled buffer is never scanned.
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }
}
