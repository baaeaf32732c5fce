/*
 * Opens a ZIP-based design file with ZipArchive and copies out its stored preview image. The
 * archive may start further into the stream than byte 0: its bytes are then copied out first,
 * because the offsets inside a ZIP count from the archive's own first byte. Only the preview entry
 * is decompressed; the caller's stream is left open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Reads the preview image that ZIP-based design files keep as an archive entry, such as
/// CorelDRAW's <c>metadata/thumbnails/thumbnail.bmp</c>.
/// </summary>
public static class ZipPreviewParser
{
    const string PreviewEntry = "metadata/thumbnails/thumbnail.bmp";
    /// <summary>
    /// Entries larger than 32 MiB are never read into memory, as with CdrParser's chunks.
    /// </summary>
    const long MaxEntrySize = 32 * 1024 * 1024;

    /// <summary>
    /// Returns the bytes of the preview entry of the archive that starts at
    /// <paramref name="offset"/> in the seekable <paramref name="stream"/>, or null when the
    /// archive has no such entry or it is larger than 32 MiB. The entry name is matched
    /// case-insensitively. Data that is not a ZIP archive throws InvalidDataException.
    /// </summary>
    public static byte[]? Extract(Stream stream, long offset = 0)
    {
        if (offset != 0)
        {
            // The offsets inside a ZIP count from the archive's own first byte.
            var rest = new MemoryStream();
            stream.Seek(offset, SeekOrigin.Begin);
            stream.CopyTo(rest);
            stream = rest;
        }
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, PreviewEntry, StringComparison.OrdinalIgnoreCase));
        if (entry == null || entry.Length > MaxEntrySize) return null;
        using var input = entry.Open();
        var data = new MemoryStream();
        input.CopyTo(data);
        return data.ToArray();
    }
}
