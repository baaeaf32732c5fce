/*
 * Builds tiny PDFs in which a page's /Thumb points to an image object, then checks colour spaces,
 * filter chains and refusals. It also checks the sections a DOS EPS header points to and the BMPs
 * that BmpWriter produces. Thumb builds one fixed file in which objects 3 to 6 supply the Indexed
 * colour spaces and palettes that some cases refer to.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DesignPreviewer.Core.Parsers;

namespace DesignPreviewer.Tests;

public class PdfEpsBmpTests
{
    // A 2x1 Flate-compressed 8-bit /Thumb comes back as a BMP (pixel row in BGR, then padding).
    [Theory]
    [InlineData("/DeviceRGB", "FF0000 0000FF", "0000FF FF0000")]
    [InlineData("/DeviceGray", "80 40", "808080 404040")]
    [InlineData("/DeviceCMYK", "00FFFF00 000000FF", "0000FF 000000")]
    [InlineData("3 0 R", "01 00", "3C3228 1E140A")] // Indexed over DeviceRGB, palette in object 4
    [InlineData("5 0 R", "01 00", "F0F0F0 0A0A0A")] // Indexed over DeviceGray, palette in object 6
    [InlineData("/DeviceRGB /Length 9 0 R", "FF0000 0000FF", "0000FF FF0000")] // an indirect /Length
    public void Pdf_FlateThumb_ComesBackAsBmp(string colorSpace, string pixels, string bgr)
    {
        var thumb = Thumb($"/Filter /FlateDecode /ColorSpace {colorSpace}", Zlib(Hex(pixels)))!;

        Assert.Equal((2, 1), (thumb.Width, thumb.Height));
        // BM, then a file size of 0x3E = 62: the 54-byte header plus one row of 6 pixel bytes
        // padded to 8.
        Assert.Equal(Hex("424D 3E000000"), thumb.ImageData[..6]);
        Assert.Equal(Hex(bgr + "0000"), thumb.ImageData[54..]);
    }

    [Fact]
    public void Pdf_FilterChains_DctThumb_AndRejects()
    {
        // The filters are undone in listed order: Ascii85 first, then Flate.
        var chained = Thumb("/Filter [/ASCII85Decode /FlateDecode] /ColorSpace /DeviceRGB", Ascii85(Zlib(Hex("FF0000 0000FF"))))!;
        Assert.Equal(Hex("0000FF FF0000 0000"), chained.ImageData[54..]);

        var jpeg = Hex("FFD8FFE0 0010 FFD9");
        // With DCTDecode last, the Flate layer is removed and the JPEG bytes come back as they
        // are, not as a BMP.
        Assert.Equal(jpeg, Thumb("/Filter [/FlateDecode /DCTDecode] /ColorSpace /DeviceRGB", Zlib(jpeg))!.ImageData);

        // An LZW filter gives null, and so does a page with no /Thumb.
        Assert.Null(Thumb("/Filter /LZWDecode /ColorSpace /DeviceRGB", Hex("FF0000 0000FF")));
        Assert.Null(PdfParser.ExtractThumbnail(new MemoryStream("%PDF-1.4\n1 0 obj\n<< /Type /Page >>\nendobj\n"u8.ToArray())));
    }

    // DOS EPS header, then PostScript, WMF and TIFF sections; TIFF is preferred.
    [Theory]
    [InlineData(0xC5D0D3C6u, 3, 4, EpsPreviewFormat.Tiff)]
    [InlineData(0xC5D0D3C6u, 3, 0, EpsPreviewFormat.Wmf)]
    [InlineData(0x25215053u, 3, 4, null)]
    public void Eps_DosHeader_ReturnsPreviewSection(uint magic, int wmfLength, int tiffLength, EpsPreviewFormat? format)
    {
        var wmf = Hex("D7CDC69A00")[..wmfLength];
        var tiff = Hex("49492A00")[..tiffLength];
        var header = new byte[30];
        BinaryPrimitives.WriteUInt32BigEndian(header, magic);
        // Six little-endian fields follow the magic: PostScript at 30 for 4 bytes, WMF at 34, then
        // TIFF after the WMF. A section's offset is written as 0 when its length is 0. The last
        // two header bytes stay zero.
        uint[] fields = [30, 4, wmfLength == 0 ? 0 : 34u, (uint)wmfLength, tiffLength == 0 ? 0 : 34u + (uint)wmfLength, (uint)tiffLength];
        for (var i = 0; i < fields.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4 + i * 4), fields[i]);
        }

        var preview = EpsParser.ExtractPreview(new MemoryStream([.. header, .. "%!PS"u8, .. wmf, .. tiff]));

        Assert.Equal(format, preview?.Format);
        if (preview is not null)
        {
            Assert.Equal(format == EpsPreviewFormat.Tiff ? tiff : wmf, preview.ImageData);
        }
    }

    // Top-down RGB rows become bottom-up padded BGR rows; a DIB gets a file header whose pixel
    // offset skips the info header and the palette.
    [Fact]
    public void Bmp_FromRgb24TopDown_And_FromDib()
    {
        var bmp = BmpWriter.FromRgb24TopDown(2, 2, Hex("010203 040506 070809 0A0B0C"));
        // File size 0x46 = 70 is 54 plus two rows of 8; the pixels start at 0x36 = 54 after a
        // 40-byte info header; the height is positive, with 1 plane and 24 bits.
        Assert.Equal(Hex("424D 46000000 00000000 36000000 28000000 02000000 02000000 0100 1800"), bmp[..30]);
        // The last source row is stored first, each pixel reversed to BGR and each row padded by
        // two zero bytes.
        Assert.Equal(Hex("090807 0C0B0A 0000 030201 060504 0000"), bmp[54..]);

        // Three leading bytes, a 40-byte info header, two 4-byte palette entries and 4 pixel
        // bytes.
        var dib = new byte[3 + 40 + 2 * 4 + 4];
        dib[3] = 40;
        dib[3 + 14] = 8;  // 8 bits per pixel
        dib[3 + 32] = 2;  // 2 palette entries
        var wrapped = BmpWriter.FromDib(dib, 3, dib.Length - 3)!;
        // Size 0x42 = 66 is 14 plus the 52 DIB bytes; the pixel offset 0x3E = 62 is 14 + 40 + 8,
        // past the palette.
        Assert.Equal(Hex("424D 42000000 00000000 3E000000"), wrapped[..14]);
        Assert.Equal(dib[3..], wrapped[14..]);

        dib[3] = 12;
        Assert.Null(BmpWriter.FromDib(dib, 3, dib.Length - 3));
    }

    // Object 12 comes before object 2, whose marker it ends with.
    private static PdfThumbnail? Thumb(string dict, byte[] data) => PdfParser.ExtractThumbnail(new MemoryStream(Concat(
        $"%PDF-1.4\n1 0 obj\n<< /Type /Page /Thumb 2 0 R >>\nendobj\n12 0 obj\n<< /Type /Font >>\nendobj\n2 0 obj\n<< /Width 2 /Height 1 /BitsPerComponent 8 {dict} /Length {data.Length} >>\nstream\n",
        data,
        "\nendstream\nendobj\n3 0 obj\n[/Indexed /DeviceRGB 1 4 0 R]\nendobj\n4 0 obj\n<< /Length 6 >>\nstream\n",
        Hex("0A141E 28323C"),
        "\nendstream\nendobj\n5 0 obj\n[/Indexed /DeviceGray 1 6 0 R]\nendobj\n6 0 obj\n<< /Length 2 >>\nstream\n",
        Hex("0AF0"),
        "\nendstream\nendobj\n")));

    private static byte[] Concat(params object[] parts) =>
        [.. parts.SelectMany(p => p as byte[] ?? Encoding.ASCII.GetBytes((string)p))];

    private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new ZLibStream(output, CompressionLevel.Optimal))
        {
            z.Write(data);
        }

        return output.ToArray();
    }

    private static byte[] Ascii85(byte[] data)
    {
        var text = new StringBuilder();
        for (var i = 0; i < data.Length; i += 4)
        {
            var n = Math.Min(4, data.Length - i);
            var value = 0u;
            for (var j = 0; j < 4; j++)
            {
                // Up to four bytes are packed big-endian into value; a short last group is padded
                // with zeros.
                value = value << 8 | (j < n ? data[i + j] : 0u);
            }

            var group = new char[5];
            for (var j = 4; j >= 0; j--, value /= 85)
            {
                group[j] = (char)('!' + value % 85);
            }

            // A group of n bytes keeps n + 1 digits, so two bytes give three characters; there is
            // no z shorthand, and the output ends with the ~> marker.
            text.Append(group, 0, n + 1);
        }

        return Encoding.ASCII.GetBytes(text + "~>");
    }
}
