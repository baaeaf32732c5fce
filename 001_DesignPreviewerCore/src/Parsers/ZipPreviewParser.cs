/*
 * Opens a ZIP-based design file with ZipArchive and copies out its stored preview image. The
 * archive may start further into the stream than byte 0: a window stream then shifts every seek
 * by that start, because the offsets inside a ZIP count from the archive's own first byte. Only
 * the preview entry is decompressed; the caller's stream is left open.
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
        using var archive = new ZipArchive(offset == 0 ? stream : new WindowStream(stream, offset), ZipArchiveMode.Read, leaveOpen: true);
        var entry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, PreviewEntry, StringComparison.OrdinalIgnoreCase));
        if (entry == null || entry.Length > MaxEntrySize) return null;
        using var input = entry.Open();
        var data = new MemoryStream();
        input.CopyTo(data);
        return data.ToArray();
    }

    /// <summary>Read-only view of a stream from <paramref name="start"/> to its end.</summary>
    sealed class WindowStream(Stream inner, long start) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => inner.Length - start;
        public override long Position { get => inner.Position - start; set => inner.Position = start + value; }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin)
            => inner.Seek(origin == SeekOrigin.Begin ? start + offset : offset, origin) - start;
        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
