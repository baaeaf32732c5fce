/*
 * Byte-level helpers for reading PDF objects without a full parser. FindObjectBody returns a body
 * range whose bounds the other readers take as start and end. Inside that range, ReadFilters and
 * ReadStreamData pull out the filter list and the raw stream bytes. ApplyFilters then runs the
 * ASCII85 and Flate decoders in that list's order. Each reader searches forward from start and
 * rejects a key whose first occurrence lies at or past end. No state is kept between calls.
 */
using DesignPreviewer.Core.Localization;
using System.IO.Compression;
using System.Text;

namespace DesignPreviewer.Core.Parsers;

internal static class PdfTokenHelper
{
    private const int MaxDecodedSize = 32 * 1024 * 1024;

    /// <summary>
    /// Naive forward scan. A negative start is treated as 0, and a needle longer than the remaining
    /// bytes returns -1 without looping.
    /// </summary>
    public static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        if (start < 0)
        {
            start = 0;
        }

        for (var i = start; i <= haystack.Length - needle.Length; i++)
        {
            var matched = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] == needle[j])
                {
                    continue;
                }

                matched = false;
                break;
            }

            if (matched)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The body lies between the object-definition marker and the next endobj. Only the first
    /// marker match that no digit precedes is used, so object 5 is not found inside "15 0 obj".
    /// </summary>
    public static (int BodyStart, int BodyEnd)? FindObjectBody(byte[] data, int objectNumber)
    {
        var encoding = Encoding.ASCII;
        var bytes = encoding.GetBytes(CoreLocalization.XrefObjectDefinition(objectNumber));
        var objectMarker = IndexOf(data, bytes, 0);
        // A marker at index 0 has no preceding byte and is accepted as is. Each rejected match
        // resumes the search one byte later.
        while (objectMarker > 0 && IsDigit(data[objectMarker - 1]))
        {
            objectMarker = IndexOf(data, bytes, objectMarker + 1);
        }

        if (objectMarker < 0)
        {
            return null;
        }

        // BodyEnd is the index of endobj itself, so the range excludes the keyword.
        var bodyStart = objectMarker + bytes.Length;
        var endObj = IndexOf(data, "endobj"u8.ToArray(), bodyStart);
        return endObj < 0 ? null : (bodyStart, endObj);
    }

    /// <summary>
    /// Collects digits and '-' after the key, then lets int.TryParse decide. So '/Width 120' gives
    /// 120, '/Width -5' gives -5, and a run like 7-2 gives null. A reference such as '7 0 R' reads
    /// as 7 here; only ReadReference tells the two apart.
    /// </summary>
    public static int? ReadInt(byte[] data, int start, int end, string key)
    {
        var keyPos = IndexOf(data, Encoding.ASCII.GetBytes(CoreLocalization.PdfSlash + key), start);
        if (keyPos < 0 || keyPos >= end)
        {
            return null;
        }

        var value = keyPos + key.Length + 1; // +1 skips `/`
        SkipWhitespace(data, ref value, end);
        var valueStart = value;

        while (value < end && (IsDigit(data[value]) || data[value] == (byte)'-'))
        {
            value++;
        }

        if (value == valueStart)
        {
            return null;
        }

        return int.TryParse(Encoding.ASCII.GetString(data, valueStart, value - valueStart), out var parsedValue)
            ? parsedValue
            : null;
    }

    /// <summary>
    /// Accepts only the 'object generation R' form and returns the object number. '/Length 7 0 R'
    /// gives 7, while '/Length 1024 &gt;&gt;' gives null because no R follows.
    /// </summary>
    public static int? ReadReference(byte[] data, int start, int end, string key)
    {
        var keyPos = IndexOf(data, Encoding.ASCII.GetBytes(CoreLocalization.PdfSlash + key), start);
        if (keyPos < 0 || keyPos >= end)
        {
            return null;
        }

        var value = keyPos + key.Length + 1; // +1 skips `/`
        SkipWhitespace(data, ref value, end);
        var valueStart = value;

        while (value < end && IsDigit(data[value]))
        {
            value++;
        }

        if (value == valueStart)
        {
            return null;
        }

        if (!int.TryParse(Encoding.ASCII.GetString(data, valueStart, value - valueStart), out var parsedValue))
        {
            return null;
        }

        SkipWhitespace(data, ref value, end);
        while (value < end && IsDigit(data[value]))
        {
            value++;
        }

        SkipWhitespace(data, ref value, end);
        if (value >= end || data[value] != (byte)'R')
        {
            return null;
        }

        return parsedValue;
    }

    /// <summary>
    /// Requires the value to be a name. The result drops the leading slash and stops at the first
    /// delimiter, so '/Subtype /Image' gives Image. A slash followed directly by a delimiter gives
    /// an empty string.
    /// </summary>
    public static string? ReadName(byte[] data, int start, int end, string key)
    {
        var keyPos = IndexOf(data, Encoding.ASCII.GetBytes(CoreLocalization.PdfSlash + key), start);
        if (keyPos < 0 || keyPos >= end)
        {
            return null;
        }

        var value = keyPos + key.Length + 1; // +1 skips `/`
        SkipWhitespace(data, ref value, end);
        if (value >= end || data[value] != (byte)'/')
        {
            return null;
        }

        value++;
        var valueStart = value;

        while (value < end && IsNameChar(data[value]))
        {
            value++;
        }

        return Encoding.ASCII.GetString(data, valueStart, value - valueStart);
    }

    /// <summary>
    /// Handles both a single name and an array, returning names without slashes in the order they
    /// appear. Inside an array, bytes that do not start a name are skipped one at a time until ']'
    /// or end. A missing key, or a value that is neither, gives an empty list.
    /// </summary>
    public static List<string> ReadFilters(byte[] data, int start, int end)
    {
        var result = new List<string>();
        var filterKey = IndexOf(data, "/Filter"u8.ToArray(), start);
        if (filterKey < 0 || filterKey >= end)
        {
            return result;
        }

        var value = filterKey + CoreLocalization.PdfFilter.Length;
        SkipWhitespace(data, ref value, end);
        if (value >= end)
        {
            return result;
        }

        if (data[value] == (byte)'[')
        {
            value++;
            while (value < end && data[value] != (byte)']')
            {
                SkipWhitespace(data, ref value, end);

                if (value < end && data[value] == (byte)'/')
                {
                    value++;
                    var nameStart = value;
                    while (value < end && IsNameChar(data[value]))
                    {
                        value++;
                    }

                    result.Add(Encoding.ASCII.GetString(data, nameStart, value - nameStart));
                }
                else if (value < end && data[value] != (byte)']')
                {
                    value++;
                }
            }
        }
        else if (data[value] == (byte)'/')
        {
            value++;
            var nameStart = value;

            while (value < end && IsNameChar(data[value]))
            {
                value++;
            }

            result.Add(Encoding.ASCII.GetString(data, nameStart, value - nameStart));
        }

        return result;
    }

    public static byte[]? ReadStreamData(byte[] data, int start, int end)
    {
        var streamKeyword = IndexOf(data, "stream"u8.ToArray(), start);
        if (streamKeyword < 0 || streamKeyword >= end)
        {
            return null;
        }

        // After the keyword, one optional CR and then one optional LF are skipped, so CR, LF and
        // CRLF line ends all work.
        var index = streamKeyword + CoreLocalization.PdfStreamKeyword.Length;
        if (index < data.Length && data[index] == (byte)'\r')
        {
            index++;
        }

        if (index < data.Length && data[index] == (byte)'\n')
        {
            index++;
        }

        // An indirect /Length ("7 0 R") gives the object number, not the length, so it is not used.
        var declaredLength = ReadReference(data, start, end, CoreLocalization.PdfLength.TrimStart('/')) is null
            ? ReadInt(data, start, end, CoreLocalization.PdfLength.TrimStart('/'))
            : null;
        var endStreamKeyword = IndexOf(data, "endstream"u8.ToArray(), index);
        if (endStreamKeyword < 0)
        {
            return null;
        }

        // The declared length is used only if it ends at most two bytes past the start of
        // endstream. Otherwise the data runs up to endstream, including any line end before it.
        // Example: with data at 100 and endstream at 160, /Length 58 gives 58 bytes, while /Length
        // 500 gives 60.
        var streamEnd = declaredLength is not null && index + declaredLength.Value <= endStreamKeyword + 2
            ? index + declaredLength.Value
            : endStreamKeyword;

        var length = streamEnd - index;
        // A zero or negative length, such as one produced by a negative /Length, yields null.
        if (length <= 0)
        {
            return null;
        }

        var result = new byte[length];
        Buffer.BlockCopy(data, index, result, 0, length);
        return result;
    }

    /// <summary>
    /// Filters run in list order, each on the previous output. Names other than the two decoders
    /// pass the data through unchanged, so if no filter matches, the input array itself is
    /// returned.
    /// </summary>
    public static byte[] ApplyFilters(byte[] data, List<string> filters)
    {
        var output = data;

        foreach (var filter in filters)
        {
            output = filter switch
            {
                CoreLocalization.PdfAsciiBase85Filter => DecodeAscii85(output),
                CoreLocalization.PdfFlateFilter => DecodeFlate(output),
                _ => output
            };
        }

        return output;
    }

    /// <summary>
    /// ASCII85 decoding. An optional '&lt;~' prefix is skipped, '~' ends the input, and whitespace
    /// is ignored. A 'z' at a group boundary emits four zero bytes. Every five characters form a
    /// base-85 number that is written as four big-endian bytes.
    /// </summary>
    public static byte[] DecodeAscii85(byte[] data)
    {
        using var output = new MemoryStream();
        var value = 0u;
        var count = 0;
        var startIndex = data.Length >= 2 && data[0] == (byte)'<' && data[1] == (byte)'~' ? 2 : 0;

        for (var idx = startIndex; idx < data.Length; idx++)
        {
            var raw = data[idx];
            if (raw == (byte)'~')
            {
                break;
            }

            var isWhitespace = raw is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)'\f';
            if (isWhitespace)
            {
                continue;
            }

            if (raw == (byte)'z' && count == 0)
            {
                output.Write(stackalloc byte[] { 0, 0, 0, 0 });
                continue;
            }

            value = (value * 85) + (uint)(raw - (byte)'!');
            count++;

            if (count == 5)
            {
                output.WriteByte((byte)(value >> 24));
                output.WriteByte((byte)(value >> 16));
                output.WriteByte((byte)(value >> 8));
                output.WriteByte((byte)value);
                value = 0;
                count = 0;
            }
        }

        // A final group of n characters is padded with the highest digit, 84, and yields n-1
        // bytes. So 3 leftover characters give 2 bytes, and a single one gives none.
        if (count > 0)
        {
            var padding = 5 - count;
            for (var i = 0; i < padding; i++)
            {
                value = (value * 85) + 84;
            }

            var partial = new[]
            {
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value
            };
            output.Write(partial, 0, count - 1);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Expects zlib-wrapped data, since ZLibStream reads a zlib header. Decoding stops quietly when
    /// the next chunk would push the output past 32 MB, returning the bytes decoded so far. Errors
    /// from ZLibStream propagate, because nothing here catches them.
    /// </summary>
    public static byte[] DecodeFlate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buf = new byte[81920];

        while (true)
        {
            var n = zlib.Read(buf, 0, buf.Length);
            if (n <= 0 || output.Length + n > MaxDecodedSize)
            {
                break;
            }

            output.Write(buf, 0, n);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Leaves index at end when only whitespace remains, so callers must check it against end
    /// before reading.
    /// </summary>
    private static void SkipWhitespace(byte[] data, ref int index, int end)
    {
        while (index < end)
        {
            var b = data[index];
            if (b is not (byte)' '
                and not (byte)'\t'
                and not (byte)'\r'
                and not (byte)'\n'
                and not (byte)'\f')
            {
                break;
            }

            index++;
        }
    }

    internal static bool IsDigit(byte value) => value is >= (byte)'0' and <= (byte)'9';

    /// <summary>
    /// A name ends at whitespace or at any of the listed delimiter bytes; every other byte,
    /// including non-ASCII bytes, is kept.
    /// </summary>
    internal static bool IsNameChar(byte value) =>
        value is not (byte)' '
            and not (byte)'\t'
            and not (byte)'\r'
            and not (byte)'\n'
            and not (byte)'\f'
            and not (byte)'('
            and not (byte)')'
            and not (byte)'/'
            and not (byte)'<'
            and not (byte)'>'
            and not (byte)'['
            and not (byte)']';
}
