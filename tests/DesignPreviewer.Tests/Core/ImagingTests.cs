/*
 * Checks how FormatBadge picks a badge, that each badge name has an embedded PNG, and how
 * SvgRenderer, SvgSafety and ImageShape behave on small inputs. The Png, Bmp and Jpeg helpers
 * write only the header bytes from which ImageShape takes a size.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using DesignPreviewer.Core.Imaging;

namespace DesignPreviewer.Tests;

public class ImagingTests
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// A known extension decides, upper case or without the dot: .PDF with Illustrator content
    /// stays Pdf. With no extension the first bytes decide. PK with 03 04 and other content gives
    /// CorelDraw, while a bare PK gives no badge.
    /// </summary>
    [Theory]
    [InlineData(".PDF", "%PDF-1.7 Illustrator", BadgeResources.Pdf, ".pdf")]
    [InlineData("psd", "8BPS", BadgeResources.Photoshop, ".psd")]
    [InlineData(null, "RIFF\0\0\0\0CMX1", BadgeResources.CorelDraw, ".cmx")]
    [InlineData(null, "%PDF-1.4 AIPrivateData", BadgeResources.Illustrator, ".ai")]
    [InlineData(null, "PK\u0003\u0004mimetypeapplication/vnd.oasis.opendocument.graphics", BadgeResources.OpenDocument, ".odg")]
    [InlineData(null, "PK\u0003\u0004other.xml", BadgeResources.CorelDraw, ".cdr")]
    [InlineData(null, "\0\u00FFKA", BadgeResources.Affinity, ".afdesign")]
    [InlineData(null, " <?xml version=\"1.0\"?><svg/>", BadgeResources.Svg, ".svg")]
    [InlineData(".txt", "plain text", null, null)]
    [InlineData(null, "PK", null, null)]
    public void FormatBadge_ExtensionWinsThenSignature(string? extension, string head, string? resource, string? primary)
    {
        // Latin1 turns each character into one byte, so U+00FF becomes the single byte 0xFF.
        var badge = FormatBadge.For(extension, Encoding.Latin1.GetBytes(head));
        Assert.Equal(resource, badge?.ResourceName);
        Assert.Equal(primary, badge?.PrimaryExtension);
    }

    [Fact]
    public void EveryBadgeResource_IsAnEmbeddedPng()
    {
        var assembly = typeof(FormatBadge).Assembly;
        foreach (var field in typeof(BadgeResources).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var name = (string)field.GetValue(null)!;
            // Exactly one resource name must end with a dot and the field's value, compared
            // without case.
            var id = Assert.Single(assembly.GetManifestResourceNames(), n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            using var stream = assembly.GetManifestResourceStream(id)!;
            var head = new byte[8];
            stream.ReadExactly(head);
            Assert.Equal(PngSignature, head);
        }
    }

    [Fact]
    public void SvgRenderer_RendersPngScaledToTarget()
    {
        var svg = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect width=\"200\" height=\"100\" fill=\"red\"/></svg>");
        // A 200x100 drawing with target 64 comes out 64x32: the width takes the target and the 2:1
        // ratio is kept.
        var png = SvgRenderer.RenderToPng(svg, 64, TimeSpan.FromSeconds(30));
        Assert.NotNull(png);
        Assert.Equal(PngSignature, png[..8]);
        Assert.True(ImageShape.TryGetSize(png, out var width, out var height));
        Assert.Equal((64, 32), (width, height));
    }

    [Theory]
    [InlineData("<image href=\"http://example.invalid/a.png\" width=\"10\" height=\"10\"/>", true)]
    [InlineData("<rect width=\"10\" height=\"10\" style=\"fill:url(http://example.invalid/p.svg#p)\"/>", true)]
    [InlineData("<rect width=\"10\" height=\"10\" fill=\"url(http://example.invalid/p.svg#p)\"/>", true)]
    [InlineData("<style>@import \"http://example.invalid/a.css\";</style><rect width=\"10\" height=\"10\"/>", true)]
    [InlineData("<image href='http://example.invalid/a.png' width='10' height='10' class='say \"hi\"'/>", true)]
    public void SvgWithExternalReference_IsStrippedOrRefused(string element, bool rendered)
    {
        // Each case expects a rendered result. The external reference must therefore be stripped
        // rather than the SVG refused, and rendering must still give a PNG. The references arrive
        // as href, style url, fill url, CSS @import and single-quoted attributes holding a double
        // quote.
        var svg = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\">" + element + "</svg>");
        var safe = SvgSafety.Check(svg);
        Assert.Equal(rendered, safe is not null);
        Assert.DoesNotContain("example.invalid", Encoding.UTF8.GetString(safe ?? []));
        Assert.Equal(rendered, SvgRenderer.RenderToPng(svg, 32, TimeSpan.FromSeconds(30)) is not null);
    }

    [Theory]
    [InlineData("<use id=\"a\" href=\"#b\"/><use id=\"b\" href=\"#a\"/>")]
    [InlineData("<linearGradient id=\"a\" style=\"fill:url(#b)\"/><linearGradient id=\"b\" style=\"fill:url(#a)\"/>")]
    [InlineData("<style>.c { fill: url(#a) }</style><pattern id=\"a\" class=\"c\"/>")]
    public void SvgWithReferenceCycle_IsRefused(string elements)
    {
        var svg = Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\">" + elements + "</svg>");
        // Each case points back at itself: two use elements, two gradients through their style
        // fills, and a pattern filled through a CSS class it carries; Check returns null.
        Assert.Null(SvgSafety.Check(svg));
    }

    [Theory]
    [InlineData("png", 1000, 200, true)]
    [InlineData("bmp", 300, -200, false)]
    [InlineData("jpeg", 100, 500, true)]
    [InlineData("jpeg", 400, 100, false)]
    public void ImageShape_ReadsHeaderSize(string kind, int width, int height, bool elongated)
    {
        var image = kind switch
        {
            "png" => Png(width, height),
            "bmp" => Bmp(width, height),
            _ => Jpeg(width, height),
        };
        Assert.True(ImageShape.TryGetSize(image, out var w, out var h));
        // A negative BMP height marks rows stored top-down, and the size is read as its magnitude,
        // 200.
        Assert.Equal((width, Math.Abs(height)), (w, h));
        // 1000x200 and 100x500, ratio 5, count as too elongated; 300x200 and 400x100, ratio 1.5
        // and 4, do not.
        Assert.Equal(elongated, ImageShape.IsTooElongated(image));
    }

    [Fact]
    public void ImageShape_UnknownOrShortIsNotElongated()
    {
        Assert.False(ImageShape.TryGetSize(new byte[40], out _, out _));
        // Cut to 20 bytes, the PNG ends before its height, so no size is read and the 1000x1 shape
        // is not called elongated.
        Assert.False(ImageShape.IsTooElongated(Png(1000, 1)[..20]));
    }

    private static byte[] Png(int width, int height)
    {
        // The signature, then bytes 8 to 15 left zero, then width at 16 and height at 20, both
        // big-endian.
        var b = new byte[24];
        PngSignature.CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), height);
        return b;
    }

    private static byte[] Bmp(int width, int height)
    {
        var b = new byte[26];
        b[0] = (byte)'B';
        b[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(22), height);
        return b;
    }

    /// <summary>SOI, an APP0 segment the walk must skip, then SOF0 with the size.</summary>
    private static byte[] Jpeg(int width, int height)
    {
        // 41 bytes: the 2-byte start marker, 18 bytes of APP0 (marker plus length 16), 19 bytes of
        // SOF0 (marker plus length 17) and two spare bytes.
        var b = new byte[2 + 18 + 19 + 2];
        b[0] = 0xFF; b[1] = 0xD8;
        // A segment length counts its own two length bytes, so after APP0's length at 4 the next
        // marker is at 4 + 16 = 20.
        b[2] = 0xFF; b[3] = 0xE0; b[5] = 16;
        // In SOF0 the length is 17 and the precision 8, and the height at 25 comes before the
        // width at 27.
        b[20] = 0xFF; b[21] = 0xC0; b[23] = 17; b[24] = 8;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(25), (ushort)height);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(27), (ushort)width);
        return b;
    }
}
