/*
 * Reads the fixed binary header at the start of the stream, checks its magic value, and returns
 * the bytes of one preview section with its format. The header's offset and length pairs are read
 * little-endian. Read checks the chosen pair against the stream length and a 32 MiB cap before it
 * copies anything.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace DesignPreviewer.Core.Parsers;

/// <summary>The format of an EPS file's embedded preview section.</summary>
public enum EpsPreviewFormat
{
    /// <summary>TIFF preview section.</summary>
    Tiff,

    /// <summary>WMF preview section.</summary>
    Wmf,
}

public sealed class EpsPreview
{
    public required byte[] ImageData { get; init; }
    public required EpsPreviewFormat Format { get; init; }
}

/// <summary>
/// DOS EPS binary: a 30-byte header gives offset and length of an optional WMF and an optional
/// TIFF preview. The TIFF preview is preferred.
/// </summary>
public static class EpsParser
{
    const uint DosEpsMagic = 0xC5D0D3C6;
    const uint MaxPreviewSize = 32 * 1024 * 1024;

    public static EpsPreview? ExtractPreview(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        Span<byte> hdr = stackalloc byte[30];
        // A stream shorter than 30 bytes gives null.
        if (!ReadFully(stream, hdr)) return null;

        // C5 D0 D3 C6 on disk, read big-endian.
        if (BinaryPrimitives.ReadUInt32BigEndian(hdr[..4]) != DosEpsMagic) return null;

        uint wmfOffset = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(12, 4));
        uint wmfLength = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(16, 4));
        uint tiffOffset = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(20, 4));
        uint tiffLength = BinaryPrimitives.ReadUInt32LittleEndian(hdr.Slice(24, 4));

        // A TIFF section that fails the checks returns null, with no fallback to the WMF section.
        if (tiffLength > 0)
            return Read(stream, tiffOffset, tiffLength, EpsPreviewFormat.Tiff);
        if (wmfLength > 0)
            return Read(stream, wmfOffset, wmfLength, EpsPreviewFormat.Wmf);
        return null;
    }

    static EpsPreview? Read(Stream stream, uint offset, uint length, EpsPreviewFormat format)
    {
        // An offset of 0 counts as absent, and the sum is taken as a long so offset plus length
        // cannot wrap around.
        if (offset == 0 || length == 0 || length > MaxPreviewSize || (long)offset + length > stream.Length) return null;
        stream.Seek(offset, SeekOrigin.Begin);
        var buf = new byte[length];
        if (!ReadFully(stream, buf)) return null;
        return new EpsPreview { ImageData = buf, Format = format };
    }

    static bool ReadFully(Stream stream, Span<byte> buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer[read..]);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
