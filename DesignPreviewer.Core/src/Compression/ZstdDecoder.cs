/*
 * Turns the start of a zstd stream into plain bytes through ZstdSharp's DecompressionStream. The
 * input may be only a prefix of the compressed file, so the stream is told not to treat a frame
 * that stops early as an error: every block the prefix holds in full is decoded, and the output
 * ends where the input runs out or at the byte cap, whichever comes first.
 */
using System;
using System.IO;
using ZstdSharp;

namespace DesignPreviewer.Core.Compression;

/// <summary>
/// Decodes zstd data that may be cut off after any byte.
/// </summary>
public static class ZstdDecoder
{
    /// <summary>
    /// Returns up to <paramref name="maxLength"/> decompressed bytes of <paramref name="compressed"/>.
    /// A frame cut off by the end of the input gives the bytes decoded before the cut, so a result
    /// shorter than <paramref name="maxLength"/> means the input ran out. Corrupt data throws
    /// ZstdException.
    /// </summary>
    public static byte[] Decompress(byte[] compressed, int maxLength)
    {
        using var zstd = new DecompressionStream(new MemoryStream(compressed), checkEndOfStream: false, leaveOpen: false);
        var output = new byte[maxLength];
        int total = 0;
        while (total < maxLength)
        {
            int n = zstd.Read(output, total, maxLength - total);
            if (n <= 0) break;
            total += n;
        }
        return output.AsSpan(0, total).ToArray();
    }
}
