/*
 * Pulls a preview image out of either of the design file's two container forms. A stream starting
 * with PK goes to ZipPreviewParser.Extract; any other input must be RIFF, and its top-level size
 * bounds a recursive chunk walk in ScanList. Through the recursion, ScanList fills two slots
 * passed by reference. One is the first DISP bitmap, wrapped into a full BMP by BmpWriter.FromDib;
 * the other is the largest chunk with an image signature that passes IsUsableImage. The DISP
 * bitmap wins when both are found.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DesignPreviewer.Core.Parsers;

public sealed class CdrThumbnail
{
    public required byte[] ImageData { get; init; }
}

/// <summary>
/// Extracts CorelDRAW thumbnails. Zip-based files go through their embedded preview; RIFF files
/// are walked chunk by chunk, preferring the DIB in a "DISP" chunk and otherwise taking the largest
/// embedded BMP/PNG/JPEG chunk.
/// </summary>
public static class CdrParser
{
    const uint RiffId = 0x52494646;       // "RIFF"
    const uint ListId = 0x4C495354;       // "LIST"
    const uint DispId = 0x44495350;       // "DISP"
    const int DibHeaderPrefix = 4;        // the DISP payload has 4 bytes before the DIB
    const int MaxNestingDepth = 32;
    /// <summary>
    /// Chunks larger than 32 MiB are never read into memory.
    /// </summary>
    const uint MaxChunkSize = 32 * 1024 * 1024;
    const int MaxBmpDim = 20000;

    public static CdrThumbnail? ExtractThumbnail(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        Span<byte> magic = stackalloc byte[4];
        // A stream shorter than four bytes gives null.
        if (!ReadFully(stream, magic)) return null;
        stream.Seek(0, SeekOrigin.Begin);
        if (magic is [(byte)'P', (byte)'K', ..]) return ExtractThumbnailModern(stream);
        return ExtractThumbnailClassic(stream);
    }

    static CdrThumbnail? ExtractThumbnailModern(Stream stream)
    {
        var data = ZipPreviewParser.Extract(stream, 0);
        return data is null ? null : new CdrThumbnail { ImageData = data };
    }

    static CdrThumbnail? ExtractThumbnailClassic(Stream stream)
    {
        Span<byte> hdr = stackalloc byte[12];
        if (!ReadFully(stream, hdr)) return null;
        uint tag = BinaryPrimitives.ReadUInt32BigEndian(hdr[..4]);
        // Input that is neither zip nor RIFF throws InvalidDataException instead of returning
        // null.
        if (tag != RiffId) throw new InvalidDataException(Strings.NotCdr);
        uint riffSize = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(4, 4));
        // The RIFF size counts the bytes after the 8-byte tag and size, so the chunk list ends at
        // 8 + riffSize. This end is clamped to the stream length before the walk.
        long end = 8 + riffSize;

        byte[]? dib = null, preview = null;
        // The walk begins at offset 12, just after the form type read as part of the header.
        ScanList(stream, Math.Min(end, stream.Length), 0, ref dib, ref preview);
        byte[]? bmp = dib ?? preview;
        return bmp is null ? null : new CdrThumbnail { ImageData = bmp };
    }

    /// <summary>Walk chunks in [Position, end). Recurses into LIST bodies, finds DISP payloads
    /// and embedded image blobs (BMP/PNG/JPEG).</summary>
    static void ScanList(Stream stream, long end, int depth, ref byte[]? dib, ref byte[]? preview)
    {
        // The depth limit stops the recursion on deeply nested LIST chunks.
        if (depth > MaxNestingDepth) return;
        Span<byte> chunkHeader = stackalloc byte[8];
        Span<byte> peek = stackalloc byte[2];
        while (stream.Position < end)
        {
            if (!ReadFully(stream, chunkHeader)) return;
            uint id = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader[..4]);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.Slice(4, 4));
            long bodyStart = stream.Position;
            // RIFF bodies are padded to an even length, so a size of 41 takes 42 bytes and the
            // next chunk starts at bodyStart + 42.
            long bodyLen = size % 2 == 0 ? size : size + 1;
            long chunkEnd = bodyStart + bodyLen;
            // A chunk that runs past its parent's end stops the walk at this level.
            if (chunkEnd > end) return;

            if (id == ListId)
            {
                stream.Seek(4, SeekOrigin.Current); // skip type fourcc
                // The nested walk ends at the unpadded body end; afterwards the loop seeks to the
                // padded chunkEnd no matter where the nested walk stopped.
                ScanList(stream, bodyStart + size, depth + 1, ref dib, ref preview);
            }
            else if (id == DispId && size > DibHeaderPrefix + 40 && size <= MaxChunkSize)
            {
                var data = new byte[(int)size];
                stream.Seek(bodyStart, SeekOrigin.Begin);
                if (ReadFully(stream, data))
                {
                    var wrapped = BmpWriter.FromDib(data, DibHeaderPrefix, (int)size - DibHeaderPrefix);
                    // Only the first DISP payload that can be wrapped is kept.
                    if (wrapped != null && dib == null) dib = wrapped;
                }
            }
            else if (size is >= 14 and <= MaxChunkSize &&
                     ReadFully(stream, peek) &&
                     (peek is [(byte)'B', (byte)'M', ..] ||           // BMP
                      peek is [(byte)0x89, (byte)'P', ..] ||          // PNG
                      peek is [(byte)0xFF, (byte)0xD8, ..]))          // JPEG
            {
                // The two-byte peek moved the stream, so the body is read again from bodyStart.
                stream.Seek(bodyStart, SeekOrigin.Begin);
                var data = new byte[(int)size];
                ReadFully(stream, data);
                // The larger image wins, and on a tie the earlier one is kept.
                if (IsUsableImage(data) && (preview == null || data.Length > preview.Length)) preview = data;
            }
            // Seeking to chunkEnd after every branch keeps the walk aligned, however much of the
            // body was read.
            stream.Seek(chunkEnd, SeekOrigin.Begin);
        }
    }

    /// <summary>Sanity floor: a 14 byte marker is not enough to call a BMP/PNG/JPEG real.</summary>
    static bool IsUsableImage(byte[] data)
    {
        if (data.Length < 2) return false;
        // Only BMP data is checked further; PNG and JPEG data pass on their signature alone.
        if (!(data[0] == (byte)'B' && data[1] == (byte)'M')) return true;
        // BITMAPINFOHEADER: width @ +18, height @ +22 (top-down when negative).
        if (data.Length < 26) return false;
        // The value at offset 2, the BMP file-size field, must not exceed the buffer length. The
        // width and the absolute height must each be between 1 and 20000.
        uint fileSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2, 4));
        int w = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(18, 4));
        int hRaw = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(22, 4));
        if (fileSize > data.Length || w is <= 0 or > MaxBmpDim) return false;
        // The absolute value is taken as a long so that int.MinValue cannot overflow.
        long h = Math.Abs((long)hRaw);
        return h > 0 && h <= MaxBmpDim;
    }

    static bool ReadFully(Stream stream, Span<byte> buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer[read..]);
            // Read returning zero means end of stream, so a partly filled buffer returns false.
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
