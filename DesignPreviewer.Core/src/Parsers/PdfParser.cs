/*
 * Pulls a preview image out of a PDF held fully in memory. It finds the first "/Thumb" entry,
 * follows its object number with PdfTokenHelper, and reads the image's Width, Height, filter chain
 * and stream bytes. A stream whose last filter is DCTDecode comes back as JPEG bytes once any
 * FlateDecode layers are removed. Otherwise only 8-bit samples under FlateDecode or ASCII85Decode
 * are accepted. These are decoded, mapped through a named device color space or an indirect
 * Indexed space with its lookup stream, converted to RGB24 and wrapped in a BMP. Every unsupported
 * or malformed case returns null.
 */
using System.Buffers.Binary;
using System.Text;

namespace DesignPreviewer.Core.Parsers;

public static class PdfParser
{
    public static PdfThumbnail? ExtractThumbnail(Stream stream)
    {
        var data = ReadAll(stream);

        // Only the first match in the whole file is tried; if no object number follows it, the
        // method gives up instead of searching on.
        var anchor = PdfTokenHelper.IndexOf(data, "/Thumb"u8.ToArray(), 0);
        if (anchor < 0)
        {
            return null;
        }

        var cursor = anchor + "/Thumb".Length;
        SkipWhitespace(data, ref cursor, data.Length);

        var numberStart = cursor;
        // Only the object number is read; in "/Thumb 12 0 R" the cursor stops after 12, and the
        // generation and R are not checked.
        while (cursor < data.Length && data[cursor] is >= (byte)'0' and <= (byte)'9')
        {
            cursor++;
        }
        if (cursor == numberStart)
        {
            return null;
        }
        // A digit run too large for int, such as eleven digits, fails here.
        if (!int.TryParse(Encoding.ASCII.GetString(data, numberStart, cursor - numberStart), out var objectNumber))
        {
            return null;
        }

        var body = PdfTokenHelper.FindObjectBody(data, objectNumber);
        if (body is null)
        {
            return null;
        }

        var (dictStart, dictEnd) = body.Value;
        var width = PdfTokenHelper.ReadInt(data, dictStart, dictEnd, "Width");
        var height = PdfTokenHelper.ReadInt(data, dictStart, dictEnd, "Height");
        // Rejects a missing entry as well as zero or negative sizes, and these dictionary values
        // become the thumbnail's dimensions.
        if (width is null or <= 0 || height is null or <= 0)
        {
            return null;
        }

        var filters = PdfTokenHelper.ReadFilters(data, dictStart, dictEnd);
        var streamData = PdfTokenHelper.ReadStreamData(data, dictStart, dictEnd);
        if (streamData is null)
        {
            return null;
        }

        // JPEG stream - serve the stream data as-is.
        if (filters.Count > 0 && filters[^1] == "DCTDecode")
        {
            // Only FlateDecode may come before DCTDecode: [FlateDecode, DCTDecode] passes, while
            // [ASCII85Decode, DCTDecode] returns null.
            var hasPredecodeFilter = filters.Take(filters.Count - 1).Any(f => f != "FlateDecode");
            if (hasPredecodeFilter)
            {
                return null;
            }

            // DCTDecode itself is left off the list, so the result is still compressed JPEG.
            var jpegData = PdfTokenHelper.ApplyFilters(streamData, [.. filters.Take(filters.Count - 1)]);
            return new PdfThumbnail
            {
                ImageData = jpegData,
                Width = width.Value,
                Height = height.Value
            };
        }

        // Raw pixel data. Bail on anything but plain 8-bit.
        var bitsPerComponent = PdfTokenHelper.ReadInt(data, dictStart, dictEnd, "BitsPerComponent");
        // A missing BitsPerComponent also fails, because null != 8, while an empty filter list
        // passes.
        if (bitsPerComponent != 8 || filters.Any(f => f is not ("FlateDecode" or "ASCII85Decode")))
        {
            return null;
        }

        var raw = PdfTokenHelper.ApplyFilters(streamData, filters);
        var colorSpace = GetColorSpace(data, dictStart, dictEnd);
        if (colorSpace is null)
        {
            return null;
        }

        var rgb = ConvertToRgb24(raw, width.Value, height.Value, colorSpace);
        if (rgb is null)
        {
            return null;
        }

        var bmp = BmpWriter.FromRgb24TopDown(width.Value, height.Value, rgb);
        return new PdfThumbnail
        {
            ImageData = bmp,
            Width = width.Value,
            Height = height.Value
        };
    }

    /// <summary>
    /// Components is the number of bytes per pixel in the decoded samples; a non-null Palette means
    /// one index byte per pixel and RGB triples in the palette.
    /// </summary>
    private sealed record ColorSpace(int Components, byte[]? Palette);

    private static ColorSpace? GetColorSpace(byte[] data, int dictStart, int dictEnd)
    {
        var name = PdfTokenHelper.ReadName(data, dictStart, dictEnd, "ColorSpace");
        if (name is not null)
        {
            // Any name outside the five in ColorSpaceComponentCount, such as ICCBased, gives null.
            var components = ColorSpaceComponentCount(name);
            return components is null ? null : new ColorSpace(components.Value, null);
        }

        // /ColorSpace n 0 R, pointing at [ /Indexed /Base hival lookup ]
        var colorSpaceObject = PdfTokenHelper.ReadReference(data, dictStart, dictEnd, "ColorSpace");
        if (colorSpaceObject is null)
        {
            return null;
        }

        var body = PdfTokenHelper.FindObjectBody(data, colorSpaceObject.Value);
        if (body is null)
        {
            return null;
        }

        var (csStart, csEnd) = body.Value;
        var indexed = ParseIndexedColorSpace(data, csStart, csEnd);
        if (indexed is null)
        {
            return null;
        }

        // The high value is dropped; the palette size comes from the lookup stream's length
        // instead.
        var (baseName, _, lookupObject) = indexed.Value;
        var baseComponents = ColorSpaceComponentCount(baseName);
        if (baseComponents is null || lookupObject is null)
        {
            return null;
        }

        var lookupBody = PdfTokenHelper.FindObjectBody(data, lookupObject.Value);
        if (lookupBody is null)
        {
            return null;
        }

        var (lookupStart, lookupEnd) = lookupBody.Value;
        var lookupFilters = PdfTokenHelper.ReadFilters(data, lookupStart, lookupEnd);
        var lookupData = PdfTokenHelper.ReadStreamData(data, lookupStart, lookupEnd);
        if (lookupData is null)
        {
            return null;
        }

        // The lookup holds one entry in the base space per index; ConvertToRgb24 reads RGB entries.
        var palette = PdfTokenHelper.ApplyFilters(lookupData, lookupFilters);
        // The lookup is converted as a one-row image of one pixel per entry: a 1024-byte
        // DeviceCMYK lookup gives 256 entries and a 768-byte RGB palette.
        var rgbPalette = ConvertToRgb24(palette, palette.Length / baseComponents.Value, 1, new ColorSpace(baseComponents.Value, null));
        return rgbPalette is null ? null : new ColorSpace(1, rgbPalette);
    }

    private static int? ColorSpaceComponentCount(string name) => name switch
    {
        "DeviceRGB" or "CalRGB" => 3,
        "DeviceGray" or "CalGray" => 1,
        "DeviceCMYK" => 4,
        _ => null,
    };

    // [ /Indexed /Base hival n 0 R ]
    private static (string BaseName, int HighValue, int? LookupObject)? ParseIndexedColorSpace(byte[] data, int start, int end)
    {
        var cursor = start;
        SkipWhitespace(data, ref cursor, end);
        if (cursor >= end || data[cursor] != (byte)'[')
        {
            return null;
        }
        cursor++;

        SkipWhitespace(data, ref cursor, end);
        if (cursor >= end || data[cursor] != (byte)'/')
        {
            return null;
        }
        cursor++;
        var nameStart = cursor;
        while (cursor < end && PdfTokenHelper.IsNameChar(data[cursor]))
        {
            cursor++;
        }
        // Compared exactly, so only the full name Indexed is accepted.
        if (Encoding.ASCII.GetString(data, nameStart, cursor - nameStart) != "Indexed")
        {
            return null;
        }

        SkipWhitespace(data, ref cursor, end);
        if (cursor >= end || data[cursor] != (byte)'/')
        {
            return null;
        }
        cursor++;
        nameStart = cursor;
        while (cursor < end && PdfTokenHelper.IsNameChar(data[cursor]))
        {
            cursor++;
        }
        var baseName = Encoding.ASCII.GetString(data, nameStart, cursor - nameStart);

        SkipWhitespace(data, ref cursor, end);
        var numberStart = cursor;
        while (cursor < end && PdfTokenHelper.IsDigit(data[cursor]))
        {
            cursor++;
        }
        if (cursor == numberStart)
        {
            return null;
        }
        if (!int.TryParse(Encoding.ASCII.GetString(data, numberStart, cursor - numberStart), out var highValue))
        {
            return null;
        }

        SkipWhitespace(data, ref cursor, end);
        numberStart = cursor;
        while (cursor < end && PdfTokenHelper.IsDigit(data[cursor]))
        {
            cursor++;
        }
        if (cursor == numberStart)
        {
            return (baseName, highValue, null);
        }
        if (!int.TryParse(Encoding.ASCII.GetString(data, numberStart, cursor - numberStart), out var lookupObject))
        {
            return (baseName, highValue, null);
        }

        return (baseName, highValue, lookupObject);
    }

    private static byte[]? ConvertToRgb24(byte[] raw, int width, int height, ColorSpace colorSpace)
    {
        // Computed in long so the size checks cannot overflow for large dimensions.
        var pixels = width * (long)height;

        if (raw.Length < pixels * colorSpace.Components)
        {
            return null;
        }

        var resultLength = pixels * 3;
        // After this check pixels * 3 fits in an array, so the int width * height in the loops
        // below cannot overflow.
        if (resultLength > Array.MaxLength)
        {
            return null;
        }

        var result = new byte[resultLength];

        if (colorSpace.Palette is not null)
        {
            for (var i = 0; i < width * height; i++)
            {
                var entry = raw[i] * 3;
                // One out-of-range index rejects the whole image: with a 48-byte, 16-entry
                // palette, index 16 gives entry 48 and 50 >= 48.
                if (entry + 2 >= colorSpace.Palette.Length)
                {
                    return null;
                }

                result[i * 3] = colorSpace.Palette[entry];
                result[i * 3 + 1] = colorSpace.Palette[entry + 1];
                result[i * 3 + 2] = colorSpace.Palette[entry + 2];
            }
        }
        else if (colorSpace.Components == 3)
        {
            // Samples are already RGB, so exactly pixels * 3 bytes are copied and any extra raw
            // bytes are ignored.
            Buffer.BlockCopy(raw, 0, result, 0, result.Length);
        }
        else if (colorSpace.Components == 1)
        {
            for (var i = 0; i < width * height; i++)
            {
                var gray = raw[i];
                result[i * 3] = gray;
                result[i * 3 + 1] = gray;
                result[i * 3 + 2] = gray;
            }
        }
        else if (colorSpace.Components == 4)
        {
            for (var i = 0; i < width * height; i++)
            {
                var c = raw[i * 4] / 255.0;
                var m = raw[i * 4 + 1] / 255.0;
                var y = raw[i * 4 + 2] / 255.0;
                var k = raw[i * 4 + 3] / 255.0;
                // Each ink and black scale the channel down: C=0, M=255, Y=255, K=0 gives red
                // (255, 0, 0), and K=255 always gives black.
                result[i * 3] = (byte)Math.Round(255 * (1 - c) * (1 - k));
                result[i * 3 + 1] = (byte)Math.Round(255 * (1 - m) * (1 - k));
                result[i * 3 + 2] = (byte)Math.Round(255 * (1 - y) * (1 - k));
            }
        }
        else
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Copies from the stream's current position to its end.
    /// </summary>
    private static byte[] ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static void SkipWhitespace(byte[] data, ref int cursor, int end)
    {
        // Only tab, line feed, carriage return and space are skipped; any other byte stops the
        // cursor.
        while (cursor < end && data[cursor] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
        {
            cursor++;
        }
    }
}
