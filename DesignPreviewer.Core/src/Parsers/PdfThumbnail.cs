/*
 * Holds a PDF thumbnail's image bytes with its width and height, all three required at
 * initialization.
 */
using DesignPreviewer.Core.Localization;
using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

public sealed class PdfThumbnail
{
    public required byte[] ImageData { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }
}
