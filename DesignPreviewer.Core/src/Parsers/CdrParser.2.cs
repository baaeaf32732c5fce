/*
 * Pulls a raw thumbnail out of a CorelDRAW stream. The first two bytes choose the path: a ZIP
 * signature goes to ZipPreviewParser, and anything else is walked as a RIFF tree. The RIFF scan
 * passes two candidate buffers by ref through every recursion level, so all depths fill the same
 * pair. The stream must be seekable, since each chunk ends with a seek to the next one.
 */
using System.Buffers.Binary;
using DesignPreviewer.Core.Localization;

namespace DesignPreviewer.Core.Parsers;

/// <summary>原始缩略图 chunk，外层容器已被剥离。</summary>
public sealed class CdrThumbnail
{
    public required byte[] ImageData { get; init; }
}

/// <summary>
/// CorelDRAW .cdr 缩略图解析：ZIP 容器交给 <see cref="ZipPreviewParser"/>；
/// RIFF 容器递归扫描 LIST 子树，优先取 DISP 块中的 DIB，其次取体积最大的 BMP/PNG/JPEG 块。
/// </summary>
public static class CdrParser
{
    private const uint RootTagRiff = 0x52494646;
    private const uint ListTag = 0x4C495354;
    private const uint DispTag = 0x44495350;
    private const int DispLengthPrefix = 4;
    private const int MinDibHeaderSize = 40;
    private const int MaxListDepth = 32;
    private const int MaxDibSize = 32 * 1024 * 1024;

    public static CdrThumbnail? ExtractThumbnail(Stream stream)
    {
        // Rewinding here, and again after the 4-byte peek, lets both branches start from byte 0
        // whatever position the caller left.
        stream.Seek(0, SeekOrigin.Begin);
        Span<byte> rootTag = stackalloc byte[4];
        if (!TryReadExact(stream, rootTag))
        {
            return null;
        }

        // 以 'PK' 开头的是 ZIP 容器，其余按 RIFF 扫描。
        stream.Seek(0, SeekOrigin.Begin);
        if (rootTag[0] == 0x50 && rootTag[1] == 0x4B)
        {
            return ExtractThumbnailFromZip(stream);
        }

        return ExtractThumbnailFromRiff(stream);
    }

    private static CdrThumbnail? ExtractThumbnailFromZip(Stream stream)
    {
        var inner = ZipPreviewParser.Extract(stream);
        if (inner is not null)
        {
            return new CdrThumbnail { ImageData = inner };
        }

        return null;
    }

    private static CdrThumbnail? ExtractThumbnailFromRiff(Stream stream)
    {
        Span<byte> rootHeader = stackalloc byte[12];
        if (!TryReadExact(stream, rootHeader))
        {
            return null;
        }

        var rootTag = BinaryPrimitives.ReadUInt32BigEndian(rootHeader[..4]);
        // A non-RIFF root throws InvalidDataException instead of returning null, so callers must
        // handle the exception.
        if (rootTag != RootTagRiff)
        {
            throw new InvalidDataException(CoreLocalization.Invalid_cdr_file_root);
        }

        var rootSize = BinaryPrimitives.ReadUInt32LittleEndian(rootHeader.Slice(4, 4));
        // The RIFF size excludes the 8-byte tag and size fields, and the scan end is clamped to
        // the stream length. After the 12-byte read, the position sits past the form type, where
        // the first child chunk starts.
        var endPos = 8L + rootSize;

        byte[]? cdrxThumbnail = null;
        byte[]? riffThumbnail = null;
        ScanChunks(stream, Math.Min(endPos, stream.Length), depth: 0, ref cdrxThumbnail, ref riffThumbnail);

        var chosen = cdrxThumbnail ?? riffThumbnail;
        return chosen is not null ? new CdrThumbnail { ImageData = chosen } : null;
    }

    private static void ScanChunks(Stream stream, long endPos, int depth, ref byte[]? cdrxThumbnail, ref byte[]? riffThumbnail)
    {
        // Nesting deeper than 32 LIST levels is skipped, which bounds the recursion depth.
        if (depth > MaxListDepth)
        {
            return;
        }

        Span<byte> chunkHeader = stackalloc byte[8];
        Span<byte> peek = stackalloc byte[2];

        while (stream.Position < endPos)
        {
            if (!TryReadExact(stream, chunkHeader))
            {
                return;
            }

            var id = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader[..4]);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.Slice(4, 4));
            var chunkDataStart = stream.Position;
            // Chunk data is padded to an even size, so size 7 advances 8 bytes past the data
            // start. A chunk that would overrun its parent's end stops the scan of this level.
            var alignedSize = size % 2 == 0 ? size : size + 1;
            var nextChunkStart = chunkDataStart + alignedSize;

            if (nextChunkStart > endPos)
            {
                return;
            }

            if (id == ListTag)
            {
                stream.Seek(4, SeekOrigin.Current); // 子类型 4 字节
                // The child scan ends at the unpadded size. The seek at the bottom of the loop
                // then moves to the padded next chunk, whatever the recursion consumed.
                ScanChunks(stream, chunkDataStart + size, depth + 1, ref cdrxThumbnail, ref riffThumbnail);
            }
            else if (id == DispTag && size > DispLengthPrefix + MinDibHeaderSize && size <= MaxDibSize)
            {
                // DISP：4 字节前缀后跟 DIB。
                var disp = new byte[(int)size];
                stream.Seek(chunkDataStart, SeekOrigin.Begin);
                if (TryReadExact(stream, disp))
                {
                    // Only the first DISP chunk that FromDib accepts is kept. A DISP chunk outside
                    // the size range falls through to the generic image test below.
                    var bmp = BmpWriter.FromDib(disp, DispLengthPrefix, (int)size - DispLengthPrefix);
                    if (bmp is not null && cdrxThumbnail is null)
                    {
                        cdrxThumbnail = bmp;
                    }
                }
            }
            else if (size >= 14 && size <= MaxDibSize && TryReadExact(stream, peek))
            {
                // The 2-byte peek advances the position, hence the seek back before reading the
                // whole chunk. The signatures tested are BM for BMP, 0x89 0x50 for PNG and FF D8
                // for JPEG.
                var isImage = (peek[0] == (byte)'B' && peek[1] == (byte)'M')
                    || (peek[0] == 0x89 && peek[1] == 0x50)
                    || (peek[0] == 0xFF && peek[1] == 0xD8);
                if (isImage)
                {
                    stream.Seek(chunkDataStart, SeekOrigin.Begin);
                    var image = new byte[(int)size];
                    TryReadExact(stream, image);
                    // Only a strictly larger plausible image replaces the candidate, so the first
                    // of several equal-size chunks stays.
                    if (IsPlausibleImage(image) && (riffThumbnail is null || image.Length > riffThumbnail.Length))
                    {
                        riffThumbnail = image;
                    }
                }
            }

            stream.Seek(nextChunkStart, SeekOrigin.Begin);
        }
    }

    private static bool IsPlausibleImage(byte[] image)
    {
        if (image.Length < 2)
        {
            return false;
        }

        // Non-BMP data is accepted on its signature alone; only BMP headers get field checks.
        if (image[0] != (byte)'B' || image[1] != (byte)'M')
        {
            return true;
        }

        // 26 bytes covers the file header plus the width and height fields at offsets 18 and 22.
        if (image.Length < 26)
        {
            return false;
        }

        var fileSize = BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(2, 4));
        var width = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(18, 4));
        var height = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(22, 4));
        if (fileSize > image.Length || width <= 0 || width > 20_000)
        {
            return false;
        }

        // Height may be negative for top-down rows. The long cast keeps Math.Abs from overflowing
        // on int.MinValue.
        var absHeight = Math.Abs((long)height);
        return absHeight > 0 && absHeight <= 20_000;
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
