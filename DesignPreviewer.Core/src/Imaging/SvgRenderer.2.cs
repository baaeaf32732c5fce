using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DesignPreviewer.Core.Imaging;

/// <summary>Rasterizes SVG to PNG bytes. The caller decides whether to feed the result into
/// the ordinary raster pipeline.</summary>
public static class SvgRenderer
{
    /// <summary>Never resolve external entities, images or elements.</summary>
    static SvgRenderer()
    {
        // Static settings of the Svg library apply process-wide, set once before any document is
        // opened.
        global::Svg.SvgDocument.ResolveExternalXmlEntites = global::Svg.ExternalType.None;
        global::Svg.SvgDocument.ResolveExternalImages = global::Svg.ExternalType.None;
        global::Svg.SvgDocument.ResolveExternalElements = global::Svg.ExternalType.None;
    }

    /// <summary>Largest SVG input (16 MiB) that is rendered.</summary>
    public const int MaxBytes = 16_777_216;

    /// <summary>A hostile file's stated size (an '&lt;svg width="99999999999px"&gt;') arrives
    /// here unclamped and would otherwise OOM the process; real thumbnail requests are far
    /// below this.</summary>
    private const int MaxDimension = 2048;

    /// <summary>
    /// True when the bytes start like XML and the first 64 KiB contain the SVG tag.
    /// </summary>
    public static bool LooksLikeSvg(ReadOnlySpan<byte> bytes)
    {
        if (!MayBeXml(bytes))
            return false;

        // Only the first 64 KiB is decoded, bounding the cost on large inputs.
        var length = Math.Min(bytes.Length, 64 * 1024);
        return Encoding.UTF8.GetString(bytes[..length])
            .Contains(DesignPreviewer.Core.Naming.Names.SvgTag, StringComparison.OrdinalIgnoreCase);
    }

    public static bool MayBeXml(ReadOnlySpan<byte> head)
    {
        var i = 0;
        // A UTF-8 byte-order mark is skipped before looking for leading whitespace.
        if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
            i = 3;

        while (i < head.Length && (head[i] == (byte)'\t' || head[i] == (byte)'\n' ||
                                   head[i] == (byte)'\r' || head[i] == (byte)' '))
            i++;

        // Empty or whitespace-only input returns false.
        return i < head.Length && head[i] == (byte)'<';
    }

    /// <summary>
    /// Returns null when rendering fails or exceeds the time limit; a render that times out
    /// keeps running in the background.
    /// </summary>
    public static byte[] RenderToPng(byte[] svg, int targetSize, TimeSpan timeLimit)
    {
        // Empty, oversized input or a non-positive size returns null without starting a render.
        if (svg.Length == 0 || svg.Length > MaxBytes || targetSize <= 0)
            return null;

        try
        {
            // Clamping the target to 2048 bounds the bitmap before the document's own size is
            // known.
            var task = Task.Run(() => Render(svg, Math.Min(targetSize, MaxDimension)));
            // Wait rethrows render faults wrapped in AggregateException, caught below; on timeout
            // the task continues unobserved.
            return task.Wait(timeLimit) ? task.Result : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Render(byte[] svg, int target)
    {
        try
        {
            using var stream = new MemoryStream(svg, writable: false);
            var document = global::Svg.SvgDocument.Open<global::Svg.SvgDocument>(stream);

            var size = document.GetDimensions();
            if (size.Width <= 0 || size.Height <= 0 || float.IsNaN(size.Width) || float.IsNaN(size.Height))
            {
                // width/height can be non-numeric or missing; fall back to the
                // declared viewBox proportions.
                var box = document.ViewBox;
                // A viewBox of zero size falls through to the square fallback below.
                size = new SizeF(box.Width, box.Height);
            }
            if (size.Width <= 0 || size.Height <= 0)
                size = new SizeF(target, target);

            // Fits the longer side to target: 400x100 at target 200 gives scale 0.5 and a 200x50
            // bitmap.
            double scale = target / Math.Max(size.Width, size.Height);
            // Rounding can give 0 for very thin images; the clamp keeps each side at least 1.
            var width = Math.Clamp((int)Math.Round(size.Width * scale), 1, MaxDimension);
            var height = Math.Clamp((int)Math.Round(size.Height * scale), 1, MaxDimension);

            using var bitmap = document.Draw(width, height);
            if (bitmap == null) return null;

            using var output = new MemoryStream();
            bitmap.Save(output, ImageFormat.Png);
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
