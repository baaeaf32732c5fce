/*
 * Finds an embedded PNG thumbnail in Affinity data by scanning a byte buffer for the thumbnail tag
 * and copying out the PNG from its signature through the IEND chunk and its CRC. The stream
 * overload needs a seekable stream. It reads a tail window first, then a head window of the same
 * size, and passes each buffer to the same scanner. IsAffinity only compares the first four bytes
 * with a fixed signature.
 */
namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Affinity（.afdesign 等）常在正文流中嵌入 Previews 块：<c>Thmb</c> 标记后 64 字节内跟随 PNG。
/// </summary>
public static class AffinityParser
{
    private static readonly byte[] ThumbnailTag = "Thmb"u8.ToArray();
    private static readonly byte[] PngMagic = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] Iend = "IEND"u8.ToArray();

    /// <summary>
    /// 避免误截超大缓冲；单枚缩略图通常远小于 16 MB。
    /// </summary>
    private const int MaxThumbnailPngLength = 16 * 1024 * 1024;

    /// <summary>先读文件后部约 8 MB；头部仅在失败时再读，避免每个 Affinity 固定整文件 16 MB 分配。</summary>
    private const int TailReadMaxBytes = 8 * 1024 * 1024;

    public static bool IsAffinity(byte[] head) =>
        head.Length >= 4 &&
        head[0] == 0x00 &&
        head[1] == 0xFF &&
        head[2] == 0x4B &&
        head[3] == 0x41;

    public static byte[]? ExtractThumbnail(byte[] data) => ExtractThumbnailFromPrefix(data);

    public static byte[]? ExtractThumbnail(Stream stream)
    {
        var length = stream.Length;
        if (length <= 0)
        {
            return null;
        }

        // Example: for a 20 MB file, count is 8 MB and the tail covers 12–20 MB. If the tail holds
        // no thumbnail, the head covers 0–8 MB, so bytes 8–12 MB are never searched. A file of 8
        // MB or less is read whole, once.
        var count = (int)Math.Min(length, TailReadMaxBytes);
        var tail = new byte[count];
        stream.Seek(length - count, SeekOrigin.Begin);
        if (!TryReadExactly(stream, tail))
        {
            return null;
        }

        var fromTail = ExtractThumbnailFromPrefix(tail);
        if (fromTail is not null || length <= count)
        {
            return fromTail;
        }

        var head = new byte[count];
        stream.Seek(0, SeekOrigin.Begin);
        return TryReadExactly(stream, head) ? ExtractThumbnailFromPrefix(head) : null;
    }

    private static byte[]? ExtractThumbnailFromPrefix(byte[] data)
    {
        var searchPos = 0;
        // At most 16 tag occurrences are tried, and each failed candidate resumes the search just
        // past its tag.
        for (var iter = 0; iter < 16; iter++)
        {
            var thmbPos = PdfTokenHelper.IndexOf(data, ThumbnailTag, searchPos);
            if (thmbPos < 0)
            {
                return null;
            }

            searchPos = thmbPos + ThumbnailTag.Length;

            // The whole 8-byte signature must fit inside the 64 bytes after the tag, because
            // FindSubsequence only tests start positions up to end minus needle length.
            var pngSearchEnd = Math.Min(data.Length, searchPos + 64);
            var pngStart = FindSubsequence(data, PngMagic, searchPos, pngSearchEnd);
            if (pngStart < 0)
            {
                continue;
            }

            var pngEndMarker = PdfTokenHelper.IndexOf(data, Iend, pngStart + PngMagic.Length);
            if (pngEndMarker < 0)
            {
                continue;
            }

            // Length spans the signature through IEND plus its 4-byte CRC. For example, pngStart
            // 100 and IEND at 1000 give 1000 + 4 + 4 - 100 = 908 bytes. The bounds check rejects a
            // CRC that is cut off by the buffer end.
            var pngLength = (long)pngEndMarker + Iend.Length + 4 - pngStart;
            if (pngLength <= 0 || pngLength > MaxThumbnailPngLength || pngStart + pngLength > data.Length)
            {
                continue;
            }

            return data.AsSpan(pngStart, (int)pngLength).ToArray();
        }

        return null;
    }

    private static int FindSubsequence(byte[] haystack, byte[] needle, int start, int endExclusive)
    {
        for (var i = start; i <= endExclusive - needle.Length; i++)
        {
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. Reaching the end of the
    /// stream before the buffer is full yields false.
    /// </summary>
    private static bool TryReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0)
            {
                return false;
            }

            offset += read;
        }

        return true;
    }
}
