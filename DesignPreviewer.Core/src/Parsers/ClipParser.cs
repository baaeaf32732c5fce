/*
 * Walks the container's chunk headers to the embedded database chunk, opens it with SqliteReader
 * at that chunk's offset and length, and reads one table. Among rows whose ImageData is a BLOB of
 * acceptable size, it picks the row with the largest canvas area that is not above the area cap.
 * Only that BLOB's bytes are then read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace DesignPreviewer.Core.Parsers;

// CSFCHUNK container: a chain of "CHNK" chunks. The "SQLi" chunk is a SQLite database whose
// table "CanvasPreview" holds "ImageData" together with "CanvasWidth" / "CanvasHeight".
public static class ClipParser
{
    /// <summary>
    /// Chunks start right after the 24-byte file header.
    /// </summary>
    const int HeaderSize = 24;
    /// <summary>
    /// Each chunk header is a 4-byte tag, a 4-byte type and a big-endian 64-bit data length.
    /// </summary>
    const int ChunkHeader = 16;
    const int MaxChunks = 100_000;
    const long MaxPreviewBytes = 48L * 1024 * 1024; // cap on a single preview BLOB
    const long MaxCanvasArea = 40_000_000; // largest canvas area (w * h) considered

    public static bool IsClip(ReadOnlySpan<byte> head)
        => head.Length >= 8 && head.Slice(0, 8).SequenceEqual("CSFCHUNK"u8);

    public static byte[]? ExtractPreview(Stream stream)
    {
        long fileLength = stream.Length;
        if (!FindSqliteChunk(stream, fileLength, out long offset, out long length)) return null;

        var reader = SqliteReader.Open(stream, offset, length);
        if (reader == null) return null;

        var rows = reader.ReadTable("CanvasPreview", ["CanvasWidth", "CanvasHeight", "ImageData"]);
        if (rows == null || rows.Count == 0) return null;
        SqliteReader.BlobRef? best = null;
        long bestArea = -1;
        foreach (var row in rows)
        {
            // Rows with no BLOB in ImageData are skipped.
            if (row.GetValueOrDefault("ImageData") is not SqliteReader.BlobRef blob) continue;
            long total = blob.Total;
            if (total is <= 0 or > MaxPreviewBytes) continue;
            // Missing or non-integer sizes count as 0, so such rows score 0 and can still win when
            // nothing better exists. For example, between 2000x1500 (area 3,000,000) and 8000x6000
            // (48,000,000), the first is picked because the second is over the cap.
            long w = row.GetValueOrDefault("CanvasWidth") as long? ?? 0;
            long h = row.GetValueOrDefault("CanvasHeight") as long? ?? 0;
            long area = w > 0 && h > 0 ? w * h : 0;
            // The strict comparison keeps the earlier row when two areas are equal.
            if (area <= MaxCanvasArea && area > bestArea)
            { best = blob; bestArea = area; }
        }
        // Read the chosen BLOB, capped at MaxPreviewBytes.
        return best?.Read(MaxPreviewBytes);
    }

    static bool FindSqliteChunk(Stream stream, long fileLength, out long offset, out long length)
    {
        offset = length = 0;
        var hdr = new byte[ChunkHeader];
        long pos = HeaderSize;
        // The walk stops at the step cap or when a chunk header would not fit in the file.
        for (int step = 0; step < MaxChunks && pos + ChunkHeader <= fileLength; step++)
        {
            stream.Seek(pos, SeekOrigin.Begin);
            if (!ReadFully(stream, hdr)) return false;
            if (!hdr.AsSpan(0, 4).SequenceEqual("CHNK"u8)) return false; // not a chunk header: give up.

            long chunkLength = BinaryPrimitives.ReadInt64BigEndian(hdr.AsSpan(8, 8));
            long dataStart = pos + ChunkHeader;
            if (chunkLength < 0 || chunkLength > fileLength - dataStart) return false; // corrupt

            if (hdr.AsSpan(4, 4).SequenceEqual("SQLi"u8))
            { offset = dataStart; length = chunkLength; return true; }
            if (hdr.AsSpan(4, 4).SequenceEqual("Foot"u8)) return false; // footer, no db.

            // Chunks follow each other with no padding, so a chunk at 24 with length 100 moves pos
            // to 140.
            pos = dataStart + chunkLength;
        }
        return false;
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }
}
