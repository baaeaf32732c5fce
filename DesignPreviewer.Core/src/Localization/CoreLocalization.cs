/*
 * The fixed PDF tokens that PdfTokenHelper looks for: the slash that starts a name, the /Filter and
 * /Length keys, the stream keyword, the names of the two filters it decodes, and the text that opens
 * an indirect object. They are PDF syntax, spelled as the PDF specification gives them, so they are
 * the same in every language.
 */
namespace DesignPreviewer.Core.Localization;

/// <summary>
/// PDF tokens used by the PDF readers. Filter names carry no slash, as ReadFilters returns them.
/// </summary>
internal static class CoreLocalization
{
    /// <summary>The character that starts every PDF name.</summary>
    public const string PdfSlash = "/";

    /// <summary>The dictionary key of a stream's filter name or filter array.</summary>
    public const string PdfFilter = "/Filter";

    /// <summary>The dictionary key of a stream's byte length.</summary>
    public const string PdfLength = "/Length";

    /// <summary>The keyword that the stream data follows.</summary>
    public const string PdfStreamKeyword = "stream";

    /// <summary>The zlib/deflate filter.</summary>
    public const string PdfFlateFilter = "FlateDecode";

    /// <summary>The ASCII base-85 filter.</summary>
    public const string PdfAsciiBase85Filter = "ASCII85Decode";

    /// <summary>The text that opens indirect object <paramref name="objectNumber"/> of generation 0, e.g. "12 0 obj".</summary>
    public static string XrefObjectDefinition(int objectNumber) => $"{objectNumber} 0 obj";
}
