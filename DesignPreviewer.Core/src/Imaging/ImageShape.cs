using System;
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Width/height peek at raw bytes (header reads only, no full decode).
/// </summary>
public static class ImageShape
{
    /// <summary>
    /// Images whose longer side exceeds the shorter one by more than this factor count as too elongated.
    /// </summary>
    private const double AspectThreshold = 4.0;

    /// <summary>
    /// Returns false for anything whose size cannot be read or is zero or negative, so unknown
    /// formats are never flagged.
    /// </summary>
    public static bool IsTooElongated(byte[] image)
    {
        if (!TryGetSize(image, out var width, out var height) || width <= 0 || height <= 0)
            return false;

        // Dividing the longer side by the shorter makes the test orientation-free: 1000x200 and
        // 200x1000 both give 5.0, above 4.0.
        var aspect = width > height ? (double)width / height : (double)height / width;
        return aspect > AspectThreshold;
    }

    public static bool TryGetSize(byte[] image, out int width, out int height)
    {
        width = height = 0;
        // 24 bytes cover the PNG IHDR width and height at offsets 16 to 23, so those reads stay in
        // bounds.
        if (image.Length < 24) return false;

        if (image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47) // PNG
        {
            width  = BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16, 4));
            height = BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20, 4));
            return true;
        }

        // BMP needs 26 bytes because its height field ends at offset 25.
        if (image[0] == (byte)'B' && image[1] == (byte)'M' && image.Length >= 26) // BMP (height may be negative = top-down)
        {
            width  = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(18, 4));
            // A top-down BMP stores a negative height, so the absolute value gives the pixel
            // count.
            height = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(22, 4)));
            return true;
        }

        return image[0] == 0xFF && image[1] == 0xD8 && TryJpegDimensions(image, out width, out height);
    }

    /// <summary>
    /// JPEG size lives in the first SOF segment. Walks markers rather than scanning for 0xFFC0,
    /// which appears inside entropy-coded data.
    /// </summary>
    private static bool TryJpegDimensions(byte[] image, out int width, out int height)
    {
        width = height = 0;
        var position = 2;

        // Keeps position+9 in range, enough for the marker, length and the SOF height and width
        // read at +5 and +7.
        while (position + 9 < image.Length)
        {
            if (image[position] != 0xFF) return false;
            var marker = image[position + 1];
            // Repeated 0xFF bytes are padding before a marker; step one byte and read again.
            if (marker == 0xFF) { position++; continue; } // fill byte
            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(position + 2, 2));

            // SOF0-3, SOF5-7, SOF9-11, SOF13-15 - everything except DHT/JPG/DAC, which
            // share the range but aren't frame headers.
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                height = BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(position + 5, 2));
                width  = BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(position + 7, 2));
                return true;
            }

            // A length below 2 would not advance the walk and could loop forever, so the image is
            // rejected.
            if (segmentLength < 2) return false; // malformed walk
            // The length field counts itself but not the two marker bytes.
            position += 2 + segmentLength;
        }

        return false;
    }
}
