/*
 * Does the shell's part for one design file and no more: picks the badge with FormatBadge.For
 * (extension first, then the first bytes), hands the file to the parser for that badge, writes the
 * preview bytes it returns and prints the badge, the bytes written and the size ImageShape reads.
 * A file with no preview ends with a message and exit code 1.
 */
using DesignPreviewer.Core.Imaging;
using DesignPreviewer.Core.Parsers;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Preview -- <design file> <output file>");
    return 1;
}

var input = args[0];
var output = args[1];
var head = new byte[4096];
using (var file = File.OpenRead(input))
{
    Array.Resize(ref head, file.Read(head));
}

var badge = FormatBadge.For(Path.GetExtension(input), head);
Console.WriteLine($"badge: {badge?.ResourceName ?? "none"} ({badge?.PrimaryExtension ?? "unknown format"})");

byte[]? preview;
using (var stream = File.OpenRead(input))
{
    try
    {
        preview = Extract(badge?.PrimaryExtension, stream);
    }
    catch (InvalidDataException e)
    {
        // CdrParser refuses a file that is neither RIFF nor ZIP.
        Console.WriteLine(e.Message);
        preview = null;
    }
}

if (preview is null || preview.Length == 0)
{
    Console.WriteLine($"{input}: no preview");
    return 1;
}

File.WriteAllBytes(output, preview);
Console.WriteLine($"wrote {preview.Length} bytes to {output}");
Console.WriteLine(ImageShape.TryGetSize(preview, out var width, out var height)
    ? $"size: {width}x{height}"
    : "size: not read from the header (TIFF or WMF)");
return 0;

/// <summary>The preview bytes of the parser that matches the badge's primary extension, or null.</summary>
static byte[]? Extract(string? format, Stream stream) => format switch
{
    ".psd" => PsdCompositeDecoder.Decode(stream, 256, 512L * 1024 * 1024, TimeSpan.FromSeconds(10))?.Bmp,
    ".pdf" or ".ai" or ".indd" => PdfParser.ExtractThumbnail(stream)?.ImageData,
    ".eps" => EpsParser.ExtractPreview(stream)?.ImageData,
    ".cdr" or ".cmx" => CdrParser.ExtractThumbnail(stream)?.ImageData,
    ".afdesign" => AffinityParser.ExtractThumbnail(stream),
    ".blend" => BlendParser.ExtractThumbnail(stream),
    ".clip" => ClipParser.ExtractPreview(stream),
    ".svg" => SvgRenderer.RenderToPng(ReadAll(stream), 256, TimeSpan.FromSeconds(5)),
    _ => null,
};

/// <summary>The whole stream as bytes.</summary>
static byte[] ReadAll(Stream stream)
{
    using var copy = new MemoryStream();
    stream.CopyTo(copy);
    return copy.ToArray();
}
