/*
 * Picks a thumbnail badge by matching signatures at the start of a file header. Detect tests fixed
 * byte patterns in a set order and returns the first match. For 'PK' and '%PDF' headers it also
 * searches the whole buffer for ASCII marker strings through HasSubstring. It returns null when
 * nothing matches or when fewer than four bytes are given.
 */
using DesignPreviewer.Core.Interop;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Identifies the format badge drawn on a thumbnail. The format is detected from the file's leading bytes only.
/// </summary>
public sealed record FormatBadge(string ResourceName, string PrimaryExtension)
{
    private static readonly FormatBadge Psd = new("Psd.png", ".psd");
    private static readonly FormatBadge Tiff = new("Tiff.png", ".tiff");
    private static readonly FormatBadge Fig = new("Fig.png", ".fig");
    private static readonly FormatBadge FigRiff = new("Fig.png", ".fig");
    private static readonly FormatBadge Sketch = new("Sketch.png", ".sketch");
    private static readonly FormatBadge Xd = new("Xd.png", ".xd");
    private static readonly FormatBadge? Ai = null;
    private static readonly FormatBadge? AiEps = null;
    private static readonly FormatBadge? Pdf = null;

    /// <summary>
    /// Order matters: a buffer matching several rules gets the earliest one, and in the 'PK' branch
    /// a buffer containing both 'Figma' and 'Sketch' yields Fig. Marker searches cover the whole
    /// buffer, so the number of bytes the caller passes can change the outcome.
    /// </summary>
    public static FormatBadge? Detect(byte[] head)
    {
        // Every check below reads the first four bytes; the longer checks add their own length
        // guard, as for the RIFF subtype and the eight-byte signature.
        if (head.Length < 4) return null;
        if (head[0] == '8' && head[1] == 'B' && head[2] == 'P' && head[3] == 'S')
            return Psd;
        if (head[0] == 0xC5 && head[1] == 0xD0 && head[2] == 0xD3 && head[3] == 0xC6)
            return AiEps;
        if (head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F')
        {
            // Bytes 4-7 are not examined, so only bytes 8-10 separate the two RIFF results; a RIFF
            // buffer shorter than 12 bytes gets Fig.
            if (head.Length >= 12 && head[8] == 'C' && head[9] == 'M' && head[10] == 'X') return FigRiff;
            return Fig;
        }
        if (head[0] == 'P' && head[1] == 'K')
        {
            if (HasSubstring(head, "Figma") || HasSubstring(head, ".fig")) return Fig;
            if (HasSubstring(head, "Sketch") || HasSubstring(head, "document.json")) return Sketch;
            if (HasSubstring(head, "Adobe") || HasSubstring(head, "cc:dc")) return Xd;
            // An archive with none of the markers still gets the Fig badge.
            return Fig;
        }
        if (head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F')
        {
            if (HasSubstring(head, "Illustrator") || HasSubstring(head, "EPSF") || HasSubstring(head, "PS-Adobe")) return Ai;
            if (HasSubstring(head, "PostScript")) return Tiff;
            return Pdf;
        }
        if (head.Length >= 8
            && head[0] == 0x06 && head[1] == 0x06 && head[2] == 0xED && head[3] == 0xF5
            && head[4] == 0xD8 && head[5] == 0x1D && head[6] == 0x46 && head[7] == 0xE5)
            return Tiff;
        return null;
    }

    /// <summary>
    /// Encodes the needle as ASCII on every call and searches from offset zero; a non-negative
    /// position from ByteSearch counts as found.
    /// </summary>
    private static bool HasSubstring(byte[] haystack, string needle)
    {
        var n = System.Text.Encoding.ASCII.GetBytes(needle);
        return ByteSearch.IndexOf(haystack, n, 0) >= 0;
    }
}
