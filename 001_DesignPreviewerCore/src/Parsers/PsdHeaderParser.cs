using System.Buffers.Binary;

namespace DesignPreviewer.Core.Parsers;

public sealed class PsdHeaderInfo
{
    public required PsdVersion Version { get; init; }
    public required int Channels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Depth { get; init; }
    public required int ColorMode { get; init; }
}

public sealed class PsdThumbnail
{
    public required byte[] JpegData { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
}
