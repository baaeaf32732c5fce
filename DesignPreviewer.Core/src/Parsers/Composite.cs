/*
 * Turns the channel data of a Photoshop PSD or PSB composite image into 8-bit RGB pixels. A
 * ChannelReader hands back one decoded row of one channel, either straight from uncompressed
 * planes or by unpacking PackBits data through an offset table built once from the row byte
 * counts. WriteRgb then combines the per-channel rows at a pixel index into three bytes, using
 * ToByte to bring 1-, 8-, 16- or 32-bit samples down to 8 bits. Lab pixels go through XYZ to sRGB.
 * The read helpers throw on truncated input, and Decode turns any exception from DecodeCore into a
 * null result.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace DesignPreviewer.Core.Parsers;

public sealed class PsdComposite
{
    public required byte[] Bmp { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    // Every pixel the same color.
    public required bool IsUniform { get; init; }
}

public static partial class PsdCompositeDecoder
{
    private const int MaxDimension = 300_000;
    private const int MaxChannels = 56;
    /// <summary>
    /// Width in bytes of one PSD row byte-count entry; PSB entries are 4 bytes wide (see
    /// RleReader.Create).
    /// </summary>
    private const int ShortLength = 2;

    /// <summary>
    /// Callers get either a composite or null: every exception in DecodeCore, such as
    /// EndOfStreamException from ReadFully or an index past a short row, is swallowed here.
    /// </summary>
    public static PsdComposite? Decode(Stream stream, int targetSize, long maxWorkBytes, TimeSpan timeBudget)
    {
        try
        {
            return DecodeCore(stream, targetSize, maxWorkBytes, timeBudget);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// rows holds one decoded row per channel in channel order, and i is the pixel's index within
    /// the row; CMYK needs at least four rows and Rgb and Lab need three.
    /// </summary>
    private static void WriteRgb(int mode, int depth, byte[][] rows, int i, byte[]? palette, Span<byte> rgb)
    {
        switch (mode)
        {
            case ColorModes.Rgb:
                rgb[0] = ToByte(rows[0], i, depth);
                rgb[1] = ToByte(rows[1], i, depth);
                rgb[2] = ToByte(rows[2], i, depth);
                break;
            case ColorModes.Cmyk:
                // The result is the channel sample times the fourth channel over 255, in integer
                // math: C=200 and ink=128 give 200*128/255 = 100; ink 0 always gives 0 and ink 255
                // keeps the channel unchanged.
                var ink = ToByte(rows[3], i, depth);
                rgb[0] = (byte)(ToByte(rows[0], i, depth) * ink / 255);
                rgb[1] = (byte)(ToByte(rows[1], i, depth) * ink / 255);
                rgb[2] = (byte)(ToByte(rows[2], i, depth) * ink / 255);
                break;
            case ColorModes.Indexed:
                // Indexed samples are used raw, with no depth conversion, and the 768-byte palette
                // is planar: index 5 reads palette[5], [261] and [517] for red, green and blue.
                var index = rows[0][i];
                if (palette is null)
                {
                    rgb[0] = rgb[1] = rgb[2] = index;
                }
                else
                {
                    rgb[0] = palette[index];
                    rgb[1] = palette[256 + index];
                    rgb[2] = palette[512 + index];
                }
                break;
            case ColorModes.Lab:
                LabToRgb(ToByte(rows[0], i, depth), ToByte(rows[1], i, depth), ToByte(rows[2], i, depth), rgb);
                break;
            default:
                // Bitmap (1-bit, white = 255) and Grayscale carry their color in rows[0].
                rgb[0] = rgb[1] = rgb[2] = ToByte(rows[0], i, depth);
                break;
        }
    }

    // One source sample at bit depth, brought down to 8 bits. 1-bit is Bitmap; 16 and 32 are
    // deep, 32-bit being IEEE floats in 0..1. Non-positive and NaN floats come out black.
    private static byte ToByte(byte[] row, int i, int depth)
    {
        switch (depth)
        {
            case 8:
                return row[i];
            case 16:
                // Only the high byte of the big-endian 16-bit sample is kept, so 0x12 0x34 becomes
                // 0x12, truncated rather than rounded.
                return row[i * 2];
            case 32:
                var v = BinaryPrimitives.ReadSingleBigEndian(row.AsSpan(i * 4, 4));
                if (!(v > 0))
                {
                    return 0;
                }

                if (v >= 1)
                {
                    return 255;
                }

                // Gamma 1/2.2 is applied to in-range floats: v = 0.5 gives 0.5^0.4545 ≈ 0.7297,
                // times 255 ≈ 186.
                return (byte)Math.Round(Math.Pow(v, 1 / 2.2) * 255);
            default:
                // Bitmap, white is 255
                return (row[i >> 3] >> (7 - (i & 7)) & 1) == 1 ? (byte)0 : (byte)255;
        }
    }

    // L*a*b* as PSD stores it, scaled across 0..255 like Photoshop: L 0..100 as 0..255,
    // a and b -128..127 centered on 128.
    private static void LabToRgb(byte lb, byte ab, byte bb, Span<byte> rgb)
    {
        // White traced through: lb=255, ab=bb=128 gives L=100, fy=1, x=0.95047, y=1, z=1.08883, so
        // r ≈ 1.0000 and Encode yields 255.
        var l = lb * 100.0 / 255;
        var a = ab - 128.0;
        var b = bb - 128.0;

        // CIE Lab to XYZ against the D65 white point.
        var fy = (l + 16) / 116;
        var fx = fy + a / 500;
        var fz = fy - b / 200;
        var x = 0.95047 * LabF(fx);
        var y = LabF(fy);
        var z = 1.08883 * LabF(fz);

        // sRGB matrix for the same white point, gamma-encoded into the 8-bit BMP range.
        var r = 3.2406 * x - 1.5372 * y - 0.4986 * z;
        var g = -0.9689 * x + 1.8758 * y + 0.0415 * z;
        var bl = 0.0557 * x - 0.2040 * y + 1.0570 * z;
        rgb[0] = Encode(r);
        rgb[1] = Encode(g);
        rgb[2] = Encode(bl);
    }

    // CIE Lab companding: cube above 6/29, linear segment below.
    internal static double LabF(double t)
        => t > 6.0 / 29 ? t * t * t : (t - 4.0 / 29) * (108.0 / 841);

    internal static byte Encode(double c)
    {
        // The sRGB transfer curve: a linear segment up to 0.0031308 and a 1/2.4 power above it.
        // Negative inputs take the linear branch and clamp to 0, and inputs above 1 clamp to 255.
        c = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(Math.Max(c, 0), 1 / 2.4) - 0.055;
        return (byte)Math.Clamp(Math.Round(c * 255), 0, 255);
    }

    // Backed by either the raw planes or the RLE offset table: reads the decoded samples of
    // (channel, row) into dst.
    private abstract class ChannelReader
    {
        /// <summary>
        /// Fills the first row-length bytes of dst, so dst must be at least that long; the stream's
        /// position is moved as a side effect.
        /// </summary>
        public abstract bool Read(Stream stream, int channel, int row, byte[] dst);
    }

    private sealed class RawReader : ChannelReader
    {
        private readonly long _start; // first channel plane, at its start-row
        private readonly int _planeRows;
        private readonly int _perRow;

        private RawReader(long start, int planeRows, int perRow)
        {
            _start = start;
            _planeRows = planeRows;
            _perRow = perRow;
        }

        public static ChannelReader? Create(
            long start, int rows, int channels, int planeRows, int perRow, long streamLength)
        {
            // Null when the planes of all channels would run past the stream end; the long cast
            // keeps the product from overflowing int.
            if (start + (long)channels * planeRows * perRow > streamLength)
            {
                return null;
            }
            return new RawReader(start, planeRows, perRow);
        }

        public override bool Read(Stream stream, int channel, int row, byte[] dst)
        {
            // Planes lie back to back: with start 1000, planeRows 100 and perRow 50, channel 2 row
            // 3 is read at 1000 + (200 + 3) * 50 = 11150.
            stream.Seek(_start + ((long)channel * _planeRows + row) * _perRow, SeekOrigin.Begin);
            ReadFully(stream, dst.AsSpan(0, _perRow));
            return true;
        }
    }

    private sealed class RleReader : ChannelReader
    {
        // Running totals: _offsets[channel * stride + row] .. [+ 1] is that row's compressed span.
        private readonly long[] _offsets;
        private readonly int _stride;
        private readonly int _perRow;
        private readonly byte[] _scratch;

        private RleReader(long[] offsets, int stride, int perRow, int maxRow)
        {
            _offsets = offsets;
            _stride = stride;
            _perRow = perRow;
            _scratch = new byte[maxRow];
        }

        /// <summary>
        /// The stream must sit at the start of the byte-count table. The table holds an entry for
        /// every channel, which fixes where the data begins, but only the first readChannels
        /// channels' counts are read.
        /// </summary>
        public static ChannelReader? Create(
            Stream stream, bool isPsb, int channels, int readChannels, int rows, int perRow, long streamLength)
        {
            var sizeField = isPsb ? 4 : ShortLength;
            var dataStart = stream.Position + (long)channels * rows * sizeField;
            if (dataStart > streamLength)
            {
                return null;
            }

            // PackBits worst case: one header byte per 128 literal bytes, plus slack.
            var maxRow = perRow + perRow / 128 + 16;
            var count = (long)readChannels * rows;
            var offsets = new long[count + 1];
            offsets[0] = dataStart;

            // Sizes first so running totals become span offsets; reads are a single cursor.
            var buffer = new byte[64 * 1024 - 64 * 1024 % sizeField];
            for (long done = 0; done < count;)
            {
                var take = (int)Math.Min(buffer.Length / sizeField, count - done);
                ReadFully(stream, buffer.AsSpan(0, take * sizeField));
                for (var j = 0; j < take; j++)
                {
                    long size = isPsb
                        ? BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(j * sizeField, sizeField))
                        : BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(j * sizeField, sizeField));
                    // A larger row count could not fit in _scratch, so the reader is refused
                    // instead.
                    if (size > maxRow)
                    {
                        return null;
                    }
                    // Sizes 10, 12, 8 with a data start of 500 give offsets 500, 510, 522, 530.
                    offsets[done + j + 1] = offsets[done + j] + size;
                }
                done += take;
            }

            if (offsets[count] > streamLength)
            {
                return null;
            }

            return new RleReader(offsets, rows, perRow, maxRow);
        }

        public override bool Read(Stream stream, int channel, int row, byte[] dst)
        {
            // The channel must be below readChannels and the row below rows, or the offset lookup
            // runs past the table.
            var span = (long)channel * _stride + row;
            var from = _offsets[span];
            var size = (int)(_offsets[span + 1] - from);
            stream.Seek(from, SeekOrigin.Begin);
            ReadFully(stream, _scratch.AsSpan(0, size));
            UnpackBits(_scratch.AsSpan(0, size), dst.AsSpan(0, _perRow));
            return true;
        }

        // PackBits, carried by both PSB compressions. Output never runs past the row; whatever
        // truncated input leaves unwritten is filled with white.
        private static void UnpackBits(ReadOnlySpan<byte> src, Span<byte> dst)
        {
            var i = 0;
            var o = 0;
            while (i < src.Length && o < dst.Length)
            {
                // Control 0..127 copies the next control+1 bytes, -1..-127 repeats the next byte
                // 1-control times, and -128 is skipped: 02 a b c FE x unpacks to a b c x x x.
                var control = (sbyte)src[i++];
                if (control >= 0)
                {
                    var take = Math.Min(control + 1, Math.Min(src.Length - i, dst.Length - o));
                    var chunk = src.Slice(i, take);
                    chunk.CopyTo(dst.Slice(o, take));
                    // i advances by the full literal count even when the copy was clipped, which
                    // ends the loop once the input is exhausted.
                    i += control + 1;
                    o += take;
                }
                else if (control != -128)
                {
                    if (i >= src.Length)
                    {
                        break;
                    }
                    var take = Math.Min(1 - control, dst.Length - o);
                    var fill = dst.Slice(o, take);
                    fill.Fill(src[i++]);
                    o += take;
                }
            }

            if (o < dst.Length)
            {
                // Any unwritten tail is filled with 255, which the Bitmap mode in ToByte reads as
                // white.
                dst[o..].Fill(255);
            }
        }
    }

    private static ushort ReadUInt16(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[2];
        ReadFully(stream, buffer);
        return BinaryPrimitives.ReadUInt16BigEndian(buffer);
    }

    private static uint ReadUInt32(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[4];
        ReadFully(stream, buffer);
        return BinaryPrimitives.ReadUInt32BigEndian(buffer);
    }

    private static ulong ReadUInt64(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[8];
        ReadFully(stream, buffer);
        return BinaryPrimitives.ReadUInt64BigEndian(buffer);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops; a zero return means the stream
    /// ended and throws EndOfStreamException.
    /// </summary>
    private static void ReadFully(Stream stream, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer[read..]);
            if (n == 0)
            {
                throw new EndOfStreamException();
            }
            read += n;
        }
    }
}
