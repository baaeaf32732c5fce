/*
 * The decoding half of PsdCompositeDecoder. DecodeCore reads the header through PsdHeaderParser,
 * keeps an Indexed image's palette from the color mode data, steps over the image resources and
 * the layer and mask information, and reads the merged image at the end of the file: raw planes,
 * or PackBits rows behind a table of 2-byte (PSD) or 4-byte (PSB) counts. Only the source rows and
 * columns that land on the scaled output are read and converted, so the work stays bounded by the
 * target size; the rows to read are weighed against maxWorkBytes before any is read, and the time
 * budget is checked before each output row.
 */
using System.Diagnostics;

namespace DesignPreviewer.Core.Parsers;

public static partial class PsdCompositeDecoder
{
    /// <summary>The header's color modes that WriteRgb tells apart; all others read channel 0.</summary>
    private static class ColorModes
    {
        public const int Indexed = 2;
        public const int Rgb = 3;
        public const int Cmyk = 4;
        public const int Lab = 9;
    }

    /// <summary>
    /// Nearest-sampled merged image with the longer side at most targetSize. Null for anything
    /// that is not a PSD or PSB with raw or RLE image data at 1, 8, 16 or 32 bits, when the rows
    /// to read pass maxWorkBytes, or when decoding runs past timeBudget.
    /// </summary>
    private static PsdComposite? DecodeCore(Stream stream, int targetSize, long maxWorkBytes, TimeSpan timeBudget)
    {
        var clock = Stopwatch.StartNew();
        var streamLength = stream.Length;
        var header = PsdHeaderParser.ReadHeader(stream);

        // PSB allows 300,000 pixels a side.
        if (header is null
            || header.Width < 1 || header.Width > MaxDimension
            || header.Height < 1 || header.Height > MaxDimension
            || header.Depth is not (1 or 8 or 16 or 32))
        {
            return null;
        }

        var mode = header.ColorMode;
        var readChannels = mode switch
        {
            ColorModes.Rgb or ColorModes.Lab => 3,
            ColorModes.Cmyk => 4,
            _ => 1,
        };

        // At most 56 channels, the color ones first.
        if (header.Channels < readChannels || header.Channels > MaxChannels)
        {
            return null;
        }

        // Color mode data: an Indexed palette is 256 reds, then 256 greens, then 256 blues.
        var colorDataLength = ReadUInt32(stream);
        var resourcesStart = stream.Position + colorDataLength;
        byte[]? palette = null;
        if (mode == ColorModes.Indexed && colorDataLength >= 768)
        {
            palette = new byte[768];
            ReadFully(stream, palette);
        }

        // Image resources, then layer and mask information, whose length takes 8 bytes in PSB.
        stream.Seek(resourcesStart, SeekOrigin.Begin);
        stream.Seek(ReadUInt32(stream), SeekOrigin.Current);
        var isPsb = header.Version == PsdVersion.Psb;
        stream.Seek(isPsb ? (long)ReadUInt64(stream) : ReadUInt32(stream), SeekOrigin.Current);
        var compression = ReadUInt16(stream);

        var width = header.Width;
        var height = header.Height;
        var perRow = (int)(((long)width * header.Depth + 7) / 8);
        var scale = Math.Min(1.0, (double)targetSize / Math.Max(width, height));
        var outWidth = Math.Max(1, (int)Math.Round(width * scale));
        var outHeight = Math.Max(1, (int)Math.Round(height * scale));

        // Work is every sampled row of every channel read, plus the RLE count table.
        var work = (long)outHeight * readChannels * perRow;
        if (compression == 1)
        {
            work += (long)readChannels * height * (isPsb ? 4 : ShortLength);
        }
        if (work > maxWorkBytes)
        {
            return null;
        }

        var reader = compression switch
        {
            0 => RawReader.Create(stream.Position, height, readChannels, height, perRow, streamLength),
            1 => RleReader.Create(stream, isPsb, header.Channels, readChannels, height, perRow, streamLength),
            _ => null,
        };
        if (reader is null)
        {
            return null;
        }

        var rows = new byte[readChannels][];
        for (var c = 0; c < readChannels; c++)
        {
            rows[c] = new byte[perRow];
        }

        // Each output pixel takes the source pixel under its center.
        var columns = new int[outWidth];
        for (var x = 0; x < outWidth; x++)
        {
            columns[x] = (int)((2L * x + 1) * width / (2L * outWidth));
        }

        var rgb = new byte[outWidth * outHeight * 3];
        for (var y = 0; y < outHeight; y++)
        {
            if (clock.Elapsed > timeBudget)
            {
                return null;
            }

            var row = (int)((2L * y + 1) * height / (2L * outHeight));
            for (var c = 0; c < readChannels; c++)
            {
                if (!reader.Read(stream, c, row, rows[c]))
                {
                    return null;
                }
            }

            for (var x = 0; x < outWidth; x++)
            {
                WriteRgb(mode, header.Depth, rows, columns[x], palette, rgb.AsSpan((y * outWidth + x) * 3, 3));
            }
        }

        var isUniform = true;
        for (var i = 3; i < rgb.Length && isUniform; i += 3)
        {
            isUniform = rgb[i] == rgb[0] && rgb[i + 1] == rgb[1] && rgb[i + 2] == rgb[2];
        }

        return new PsdComposite
        {
            Bmp = BmpWriter.FromRgb24TopDown(outWidth, outHeight, rgb),
            Width = outWidth,
            Height = outHeight,
            IsUniform = isUniform,
        };
    }
}
