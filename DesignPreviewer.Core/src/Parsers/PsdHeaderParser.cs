/*
 * Reads the 26-byte header at the start of a Photoshop PSD or PSB stream into PsdHeaderInfo, and
 * walks the image resources for the embedded JPEG thumbnail into PsdThumbnail. All values are
 * big-endian; the image resources follow the header and the length-prefixed color mode data.
 */
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

/// <summary>The header's version field: 1 for PSD, 2 for PSB (large document format).</summary>
public enum PsdVersion
{
    Psd = 1,
    Psb = 2,
}

public sealed class PsdHeaderInfo
{
    public required PsdVersion Version { get; init; }
    public required int Channels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Depth { get; init; }
    public required int ColorMode { get; init; }
}

public sealed class PsdThumbnail
{
    public required byte[] JpegData { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
}

/// <summary>
/// Header and thumbnail reads for PSD and PSB. Both seek to the start of the stream themselves.
/// </summary>
public static class PsdHeaderParser
{
    private const int HeaderLength = 26;
    private const int ThumbnailResource = 1036;
    private const int Photoshop4ThumbnailResource = 1033;
    // Format, width, height, row bytes, total size, compressed size, bits and planes.
    private const int ThumbnailHeaderLength = 28;
    private const uint JpegFormat = 1;

    /// <summary>
    /// Signature "8BPS" and version 1 or 2, or null. The other fields are handed on unchecked;
    /// the stream is left just past the header, at the color mode data's length.
    /// </summary>
    public static PsdHeaderInfo? ReadHeader(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        Span<byte> header = stackalloc byte[HeaderLength];
        if (!ReadFully(stream, header) || !header[..4].SequenceEqual("8BPS"u8))
        {
            return null;
        }

        var version = BinaryPrimitives.ReadUInt16BigEndian(header[4..]);
        if (version is not ((ushort)PsdVersion.Psd or (ushort)PsdVersion.Psb))
        {
            return null;
        }

        // Six reserved bytes sit between the version and the channel count.
        return new PsdHeaderInfo
        {
            Version = (PsdVersion)version,
            Channels = BinaryPrimitives.ReadUInt16BigEndian(header[12..]),
            Height = BinaryPrimitives.ReadInt32BigEndian(header[14..]),
            Width = BinaryPrimitives.ReadInt32BigEndian(header[18..]),
            Depth = BinaryPrimitives.ReadUInt16BigEndian(header[22..]),
            ColorMode = BinaryPrimitives.ReadUInt16BigEndian(header[24..]),
        };
    }

    /// <summary>
    /// The JPEG of the thumbnail resource 1036, or of 1033 (Photoshop 4, red and blue swapped)
    /// when that is the only one. Null when there is none, it is raw RGB, or the stream ends early.
    /// </summary>
    public static PsdThumbnail? ExtractThumbnail(Stream stream)
    {
        if (ReadHeader(stream) is null)
        {
            return null;
        }

        Span<byte> field = stackalloc byte[ThumbnailHeaderLength];
        if (!ReadFully(stream, field[..4]))
        {
            return null;
        }
        stream.Seek(BinaryPrimitives.ReadUInt32BigEndian(field), SeekOrigin.Current);
        if (!ReadFully(stream, field[..4]))
        {
            return null;
        }
        var end = stream.Position + BinaryPrimitives.ReadUInt32BigEndian(field);

        // Blocks: "8BIM", id, Pascal name padded to even length, size, data padded to even length.
        PsdThumbnail? fallback = null;
        while (stream.Position + 12 <= end)
        {
            if (!ReadFully(stream, field[..7]) || !field[..4].SequenceEqual("8BIM"u8))
            {
                return fallback;
            }
            var id = BinaryPrimitives.ReadUInt16BigEndian(field[4..]);
            stream.Seek(((field[6] + 2) & ~1) - 1, SeekOrigin.Current);
            if (!ReadFully(stream, field[..4]))
            {
                return fallback;
            }
            var size = BinaryPrimitives.ReadUInt32BigEndian(field);
            var next = stream.Position + size + (size & 1);

            if (id is ThumbnailResource or Photoshop4ThumbnailResource && size >= ThumbnailHeaderLength)
            {
                var thumbnail = ReadThumbnail(stream, size, field);
                if (thumbnail is not null && id == ThumbnailResource)
                {
                    return thumbnail;
                }
                fallback ??= thumbnail;
            }
            stream.Seek(next, SeekOrigin.Begin);
        }
        return fallback;
    }

    private static PsdThumbnail? ReadThumbnail(Stream stream, uint size, Span<byte> field)
    {
        if (!ReadFully(stream, field) || BinaryPrimitives.ReadUInt32BigEndian(field) != JpegFormat)
        {
            return null;
        }

        var length = BinaryPrimitives.ReadUInt32BigEndian(field[20..]);
        if (length == 0 || length > size - ThumbnailHeaderLength)
        {
            return null;
        }

        var jpeg = new byte[length];
        if (!ReadFully(stream, jpeg))
        {
            return null;
        }
        return new PsdThumbnail
        {
            JpegData = jpeg,
            Width = BinaryPrimitives.ReadInt32BigEndian(field[4..]),
            Height = BinaryPrimitives.ReadInt32BigEndian(field[8..]),
        };
    }

    private static bool ReadFully(Stream stream, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer[read..]);
            if (n == 0)
            {
                return false;
            }
            read += n;
        }
        return true;
    }
}
