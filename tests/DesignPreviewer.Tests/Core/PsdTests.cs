/*
 * Builds 8-bit PSD or PSB files in memory, with raw or PackBits rows, decodes them with
 * PsdCompositeDecoder and reads pixels back from the BMP it returns. Decode takes a target size, a
 * work budget and a time limit, and returns null when the input is broken or a budget runs out.
 */
using DesignPreviewer.Core.Parsers;

namespace DesignPreviewer.Tests;

public class PsdTests
{
    [Fact]
    public void RgbCompositeIsScaledToTargetSize()
    {
        // 40x20, left half red, right half blue.
        var psd = Psd(3, 40, 20, [[255, 0, 0], [0, 0, 255]]);
        // The 40x20 image with a target of 10 comes out 10x5, and two colours make it not uniform.
        var result = PsdCompositeDecoder.Decode(new MemoryStream(psd), 10, 1 << 20, TimeSpan.FromSeconds(5))!;
        Assert.Equal((10, 5, false), (result.Width, result.Height, result.IsUniform));
        Assert.Equal((255, 0, 0), Pixel(result.Bmp, 0, 0));
        Assert.Equal((0, 0, 255), Pixel(result.Bmp, 9, 4));
    }

    [Theory]
    [InlineData(false, true, 4, new byte[] { 255, 0, 0, 255 }, new byte[] { 255, 255, 255, 0 }, 0xFF0000, 0x000000)] // CMYK, inverted ink
    [InlineData(true, true, 1, new byte[] { 10 }, new byte[] { 200 }, 0x0A0A0A, 0xC8C8C8)] // PSB, 4-byte counts
    [InlineData(true, false, 2, new byte[] { 1 }, new byte[] { 7 }, 0x01FE00, 0x07F803)] // PSB raw Indexed
    public void ModesAndLayouts(bool psb, bool rle, int mode, byte[] left, byte[] right, int leftRgb, int rightRgb)
    {
        // 768 palette bytes in three planes of 256: red is the index, green is 255 minus it, blue
        // is half of it. Index 1 gives 01 FE 00, and index 7 gives 07 F8 03.
        var palette = Enumerable.Range(0, 768).Select(i => (byte)(i < 256 ? i : i < 512 ? 511 - i : (i - 512) / 2)).ToArray();
        var psd = Psd(mode, 6, 4, [left, right], rle, psb, mode == 2 ? palette : []);
        var result = PsdCompositeDecoder.Decode(new MemoryStream(psd), 100, 1 << 20, TimeSpan.FromSeconds(5))!;
        Assert.Equal((6, 4), (result.Width, result.Height));
        Assert.Equal(Split(leftRgb), Pixel(result.Bmp, 0, 0));
        Assert.Equal(Split(rightRgb), Pixel(result.Bmp, 5, 3));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("work")]
    [InlineData("truncated")]
    [InlineData("time")]
    public void BadInputOrBudgetGivesNull(string fault)
    {
        var psd = Psd(3, 40, 20, [[1, 2, 3], [4, 5, 6]], rle: true);
        if (fault == "signature")
        {
            psd[0] = (byte)'X';
        }
        // The truncated case drops the last 10 bytes, cutting into the pixel data.
        var stream = new MemoryStream(fault == "truncated" ? psd[..^10] : psd);
        Assert.Null(PsdCompositeDecoder.Decode(stream, 100, fault == "work" ? 100 : 1 << 20,
            fault == "time" ? TimeSpan.Zero : TimeSpan.FromSeconds(5)));
    }

    private static (int, int, int) Split(int rgb) => (rgb >> 16, rgb >> 8 & 255, rgb & 255);

    // BMP rows are bottom-up BGR, padded to 4 bytes.
    private static (int, int, int) Pixel(byte[] bmp, int x, int y)
    {
        var width = BitConverter.ToInt32(bmp, 18);
        // The BMP stride rounds width × 3 up to a multiple of 4, so width 10 gives 32. Rows are
        // counted from the bottom.
        var at = 54 + (BitConverter.ToInt32(bmp, 22) - 1 - y) * ((width * 3 + 3) & ~3) + x * 3;
        return (bmp[at + 2], bmp[at + 1], bmp[at]);
    }

    // An 8-bit PSD/PSB whose left half has the channel values halves[0] and right half halves[1];
    // RLE rows are PackBits with a run for each repeat and a one-byte literal otherwise.
    private static byte[] Psd(int mode, int width, int height, byte[][] halves, bool rle = false, bool psb = false, byte[]? colorData = null)
    {
        var o = new List<byte>("8BPS"u8.ToArray());
        void N(long v, int size)
        {
            for (var s = size - 1; s >= 0; s--)
            {
                o.Add((byte)(v >> (8 * s)));
            }
        }

        // Signature, version 1 or 2 for PSB, 6 reserved bytes, channel count, height, width, depth
        // 8 and colour mode.
        N(psb ? 2 : 1, 2); N(0, 6); N(halves[0].Length, 2); N(height, 4); N(width, 4); N(8, 2); N(mode, 2);
        N(colorData?.Length ?? 0, 4); o.AddRange(colorData ?? []);
        // Empty image-resource and layer sections, the layer length being 8 bytes wide in PSB,
        // then compression 1 for RLE or 0 for raw.
        N(0, 4); N(0, psb ? 8 : 4); N(rle ? 1 : 0, 2);
        // Rows are planar: row r belongs to channel r / height, and pixels left of width / 2 take
        // that channel's value from halves[0].
        var rows = Enumerable.Range(0, halves[0].Length * height)
            .Select(r => Enumerable.Range(0, width).Select(x => halves[x < width / 2 ? 0 : 1][r / height]).ToArray())
            .Select(row => rle ? Pack(row) : row).ToList();
        if (rle)
        {
            // Every row's byte count comes before any row data: 2 bytes each in PSD, 4 in PSB.
            rows.ForEach(r => N(r.Length, psb ? 4 : 2));
        }
        rows.ForEach(o.AddRange);
        return o.ToArray();
    }

    private static byte[] Pack(byte[] row)
    {
        var o = new List<byte>();
        for (var i = 0; i < row.Length;)
        {
            var n = 1;
            while (i + n < row.Length && n < 128 && row[i + n] == row[i])
            {
                n++;
            }
            // The header 1 - n gives 0 for a single literal byte and a negative count for a run:
            // three equal bytes give 0xFE, and the longest run of 128 gives 0x81.
            o.Add((byte)(1 - n));
            o.Add(row[i]);
            i += n;
        }
        return o.ToArray();
    }
}
