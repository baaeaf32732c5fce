/*
 * Reads the binary header of a DOS EPS file and copies out one embedded preview block.
 * ExtractPreview parses the fixed 30-byte header and picks a block. ReadPreview bounds-checks and
 * reads that block, and the local exact-read loop treats a short read as failure. Input without
 * the DOS header magic yields null, not an exception.
 */
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

/// <summary>EPS 内置预览的格式标记。</summary>
public enum EpsPreviewFormat
{
    /// <summary>TIFF 预览块。</summary>
    Tiff,

    /// <summary>WMF 预览块。</summary>
    Wmf,
}

/// <summary>
/// EPS 内置预览的原始字节及其格式。
/// </summary>
public sealed class EpsPreview
{
    public required byte[] ImageData { get; init; }

    public required EpsPreviewFormat Format { get; init; }
}

/// <summary>
/// EPS 嵌入式预览解析：读取 DOS EPS 二进制头中的 WMF/TIFF 偏移与长度，优先返回 TIFF 预览。
/// </summary>
public static class EpsParser
{
    /// <summary>DOS EPS 二进制头魔数 C5 D0 D3 C6。</summary>
    private const uint DosHeaderMagic = 0xC5D0D3C6;

    public static EpsPreview? ExtractPreview(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);
        Span<byte> header = stackalloc byte[30];
        if (!TryReadExact(stream, header))
        {
            return null;
        }

        if (BinaryPrimitives.ReadUInt32BigEndian(header[..4]) != DosHeaderMagic)
        {
            return null;
        }

        // Offsets and lengths are little-endian. Bytes 12–19 describe the WMF block and bytes
        // 20–27 the TIFF block.
        var wmfOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(12, 4));
        var wmfLength = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(16, 4));
        var tiffOffset = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(20, 4));
        var tiffLength = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(24, 4));

        // A nonzero TIFF length decides the format. If that block fails its checks the result is
        // null, and the WMF block is not tried.
        if (tiffLength > 0)
        {
            return ReadPreview(stream, tiffOffset, tiffLength, EpsPreviewFormat.Tiff);
        }

        if (wmfLength > 0)
        {
            return ReadPreview(stream, wmfOffset, wmfLength, EpsPreviewFormat.Wmf);
        }

        return null;
    }

    private static EpsPreview? ReadPreview(Stream stream, uint offset, uint length, EpsPreviewFormat format)
    {
        // Offset 0 would point at the header itself, and the long sum avoids uint wraparound. For
        // example, offset 30 and length 1000 in a 1020-byte stream give 1030 > 1020, so the result
        // is null.
        if (offset == 0 || length == 0 || offset + (long)length > stream.Length)
        {
            return null;
        }

        stream.Seek(offset, SeekOrigin.Begin);
        var image = new byte[(int)length];
        return TryReadExact(stream, image)
            ? new EpsPreview { ImageData = image, Format = format }
            : null;
    }

    private static bool TryReadExact(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer[offset..]);
            if (read == 0)
            {
                return false;
            }
            offset += read;
        }

        return true;
    }
}
