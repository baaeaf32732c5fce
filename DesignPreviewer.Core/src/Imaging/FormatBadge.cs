/*
 * Picks a thumbnail badge for a design file. For checks the case-insensitive extension table first
 * and only calls Detect when the extension is null or not in it. Detect compares the first bytes
 * against a fixed series of signatures and returns the first match, or null for no badge. Badges
 * are shared static instances, so several extensions and signatures return the same object.
 * Because FormatBadge is a record, two badges are equal only when both ResourceName and
 * PrimaryExtension match.
 */
using System;
using System.Collections.Generic;
using DesignPreviewer.Core.Parsers;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Identifies the source document behind a rendered preview, used to draw the small badge in the
/// corner of the thumbnail.
/// </summary>
/// <remarks>
/// Detection picks the badge from the file extension first and falls back to magic-byte sniffing
/// when the extension is missing or unknown. A null return means no badge - we don't want to
/// mislabel unrecognised formats.
/// </remarks>
public sealed record FormatBadge(string ResourceName, string PrimaryExtension)
{
    /// <summary>
    /// Static initializers run in the order they are written. These fields must stay above
    /// ByExtension, or the dictionary would be built while they are still null and would store null
    /// values.
    /// </summary>
    private static readonly FormatBadge PhotoshopFamily = new(BadgeResources.Photoshop, ".psd");
    private static readonly FormatBadge IndesignPackageBadge = new(BadgeResources.IndesignPackage, ".indd");
    private static readonly FormatBadge CorelDrawBadge = new(BadgeResources.CorelDraw, ".cdr");
    /// <summary>
    /// This shares the CorelDRAW resource with CorelDrawBadge but has a different PrimaryExtension,
    /// so the two records compare unequal. EpsBadge and InCopyBadge likewise share resources with
    /// IllustratorBadge and InDesignFamily.
    /// </summary>
    private static readonly FormatBadge CorelExchangeBadge = new(BadgeResources.CorelDraw, ".cmx");
    private static readonly FormatBadge KritaBadge = new(BadgeResources.Krita, ".kra");
    private static readonly FormatBadge FigmaBadge = new(BadgeResources.Figma, ".fig");
    private static readonly FormatBadge OpenDocumentBadge = new(BadgeResources.OpenDocument, ".odg");

    /// <summary>
    /// InDesign badge shared by IDML packages and InCopy documents.
    /// </summary>
    private static readonly FormatBadge InDesignFamily = new(BadgeResources.InDesign, ".idml");

    private static readonly FormatBadge XdBadge = new(BadgeResources.Xd, ".xd");
    private static readonly FormatBadge AffinityBadge = new(BadgeResources.Affinity, ".afdesign");
    private static readonly FormatBadge BlenderBadge = new(BadgeResources.Blender, ".blend");
    private static readonly FormatBadge ClipStudioBadge = new(BadgeResources.ClipStudio, ".clip");
    private static readonly FormatBadge IllustratorBadge = new(BadgeResources.Illustrator, ".ai");
    private static readonly FormatBadge EpsBadge = new(BadgeResources.Illustrator, ".eps");
    private static readonly FormatBadge PdfBadge = new(BadgeResources.Pdf, ".pdf");
    private static readonly FormatBadge SvgBadge = new(BadgeResources.Svg, ".svg");
    private static readonly FormatBadge InCopyBadge = new(BadgeResources.InDesign, ".icml");

    /// <summary>Pick the badge for a known file extension, or fall back to sniffing <paramref name="head"/>.</summary>
    public static FormatBadge? For(string? extension, byte[] head)
    {
        // A known extension wins over the content, so a ".pdf" holding Illustrator data still gets
        // PdfBadge. Keys include the leading dot: ".PSD" matches, but "psd" misses and falls
        // through to sniffing.
        if (extension is not null && ByExtension.TryGetValue(extension, out var fromExt))
        {
            return fromExt;
        }
        // Head must not be null, because Detect reads head.Length directly.
        return Detect(head);
    }

    /// <summary>Detect from the first bytes of a file (the magic-byte fallback path).</summary>
    public static FormatBadge? Detect(byte[] head)
    {
        // Buffers under 4 bytes get no badge. This guard covers every 4-byte check below; checks
        // that read further test the length separately.
        if (head.Length < 4) { return null; }

        // 8BPS - Photoshop PSD / PSB.
        if (head[0] == (byte)'8' && head[1] == (byte)'B' && head[2] == (byte)'P' && head[3] == (byte)'S')
        {
            return PhotoshopFamily;
        }

        // 0xC5D0D3C6 header.
        if (head[0] == 0xC5 && head[1] == 0xD0 && head[2] == 0xD3 && head[3] == 0xC6)
        {
            return EpsBadge;
        }

        // RIFF????CMX is the exchange variant; any other RIFF gets the CorelDRAW badge.
        if (head[0] == (byte)'R' && head[1] == (byte)'I' && head[2] == (byte)'F' && head[3] == (byte)'F')
        {
            // In a RIFF file, bytes 4 to 7 are the chunk size and are skipped. Only the first
            // three bytes of the form type at offset 8 are compared. A RIFF buffer shorter than 12
            // bytes falls through to CorelDrawBadge.
            if (head.Length >= 12 && head[8] == (byte)'C' && head[9] == (byte)'M' && head[10] == (byte)'X')
            {
                return CorelExchangeBadge;
            }
            return CorelDrawBadge;
        }

        // PK - ZIP-based container, told apart by the entries near its start.
        if (head[0] == (byte)'P' && head[1] == (byte)'K')
        {
            // Contains searches the whole buffer, so a match depends on how many bytes the
            // caller read, and the first test in this order wins. An OpenDocument ZIP stores its
            // "mimetype" entry uncompressed, so the entry name is followed directly by its
            // content.
            if (Contains(head, "mimetypeapplication/vnd.oasis.opendocument.graphics"))
            {
                return OpenDocumentBadge;
            }
            if (Contains(head, "mimetypeapplication/vnd.adobe.indesign-idml-package"))
            {
                return InDesignFamily;
            }
            if (Contains(head, "application/vnd.adobe.sparkler.project+dcx") || Contains(head, "application/vnd.adobe.sparkler.project+dcxucf"))
            {
                return XdBadge;
            }
            if (Contains(head, "vnd.adobe.incopy"))
            {
                return InCopyBadge;
            }
            if (Contains(head, "CorelDRAW") || Contains(head, "metadata/coreldata.xml"))
            {
                return CorelDrawBadge;
            }
            if (Contains(head, "mimetypeapplication/x-krita") || Contains(head, "application/x-krita"))
            {
                return KritaBadge;
            }
            if (Contains(head, "canvas.fig") || Contains(head, "fig-kiwi"))
            {
                return FigmaBadge;
            }
            // Unlike the final fallback at the end of Detect, a ZIP that matches none of the tests
            // above still gets a badge.
            return CorelDrawBadge;
        }

        // %PDF - PDF itself or an application document wrapping a PDF.
        if (head[0] == (byte)'%' && head[1] == (byte)'P' && head[2] == (byte)'D' && head[3] == (byte)'F')
        {
            // Illustrator is checked before InDesign, so a PDF containing both strings gets
            // IllustratorBadge.
            if (Contains(head, "Illustrator") || Contains(head, "AIPrivateData") || Contains(head, "AIMetaData"))
            {
                return IllustratorBadge;
            }
            if (Contains(head, "InDesign"))
            {
                return IndesignPackageBadge;
            }
            return PdfBadge;
        }

        // InDesign document header.
        if (head.Length >= 8 &&
            head[0] == 0x06 && head[1] == 0x06 && head[2] == 0xED && head[3] == 0xF5 &&
            head[4] == 0xD8 && head[5] == 0x1D && head[6] == 0x46 && head[7] == 0xE5)
        {
            return IndesignPackageBadge;
        }

        // These parser checks run only after every fixed signature above has failed, so a file
        // that matches an earlier signature never reaches them.
        if (AffinityParser.IsAffinity(head)) { return AffinityBadge; }
        if (ClipParser.IsClip(head)) { return ClipStudioBadge; }
        if (BlendParser.IsBlend(head)) { return BlenderBadge; }

        // %!PS - PostScript; Illustrator output gets the Illustrator badge.
        if (head[0] == (byte)'%' && head[1] == (byte)'!' && head[2] == (byte)'P' && head[3] == (byte)'S')
        {
            if (Contains(head, "Illustrator"))
            {
                return IllustratorBadge;
            }
            return EpsBadge;
        }

        // SVG / text XML - defer to the SVG renderer's own sniffing for whether text actually is SVG.
        if (SvgRenderer.LooksLikeSvg(head))
        {
            return SvgBadge;
        }

        return null;
    }

    /// <summary>
    /// Searches the whole buffer, not a fixed offset. It encodes the needle as ASCII and
    /// counts any non-negative result of PdfTokenHelper.IndexOf, searching from offset 0, as a
    /// match. The needle is encoded again on each call.
    /// </summary>
    private static bool Contains(byte[] data, string needle)
    {
        var needleBytes = System.Text.Encoding.ASCII.GetBytes(needle);
        return PdfTokenHelper.IndexOf(data, needleBytes, 0) >= 0;
    }

    /// <summary>
    /// File extension → badge lookup. Comparison is ordinal-ignore-case so user-typed
    /// variants (.PSD / .PsD) all resolve.
    /// </summary>
    private static readonly Dictionary<string, FormatBadge> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".psd"] = PhotoshopFamily,      [".psb"] = PhotoshopFamily,
        [".pdd"] = PhotoshopFamily,      [".pdn"] = PhotoshopFamily,
        [".ai"]  = IllustratorBadge,     [".ait"] = IllustratorBadge,
        [".eps"] = EpsBadge,             [".epsf"] = EpsBadge,
        [".cdr"] = CorelDrawBadge,       [".cdrx"] = CorelDrawBadge,
        [".cmx"] = CorelExchangeBadge,
        [".indd"] = IndesignPackageBadge, [".indt"] = IndesignPackageBadge,
        [".pdf"] = PdfBadge,
        [".kra"] = KritaBadge,
        [".fig"] = FigmaBadge,
        [".afphoto"] = AffinityBadge,    [".afdesign"] = AffinityBadge,  [".afpub"] = AffinityBadge,  [".af"] = AffinityBadge,
        [".odg"] = OpenDocumentBadge,
        [".idml"] = InDesignFamily,      [".idms"] = InDesignFamily,
        [".icml"] = InCopyBadge,
        [".xd"] = XdBadge,
        [".blend"] = BlenderBadge,
        [".clip"] = ClipStudioBadge,
        [".svg"] = SvgBadge,
    };
}
