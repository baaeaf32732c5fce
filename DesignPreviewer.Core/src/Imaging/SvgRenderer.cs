/*
 * Turns untrusted SVG bytes into PNG bytes, or null. RenderToPng rejects bad sizes, content that
 * timed out before and content SvgSafety.Check refuses. It then runs RenderOrNull on a dedicated
 * background thread behind a two-permit gate and waits at most the time limit. _orphanedRenders
 * and AbandonedDigests are shared across calls and track renders that outlived their caller.
 * RenderOrNull parses the SVG, settles its dimensions, drops elements with wide blurs and
 * rasterizes it scaled to the target. The static constructor disables external resolution before
 * any document is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Svg;
using Svg.FilterEffects;

namespace DesignPreviewer.Core.Imaging;

/// <summary>
/// Single point for turning an SVG into PNG, with two guards in front of the SVG.NET rasterizer:
///
///   1. <see cref="SvgSafety.Check"/> — only content it accepts is rendered; anything else
///      yields null.
///   2. Rasterization runs on a background thread under a hard wall-clock timeout. A file that
///      hasn't rasterized within the budget returns null; the orphaned render thread can only
///      stall its own (background) work, never the caller.
/// </summary>
public static class SvgRenderer
{
  /// <summary>Largest SVG input accepted, in bytes.</summary>
  public const int MaxBytes = 16 * 1024 * 1024;

  /// <summary>
  /// Caps the target and each surface side; a target of 4096 renders at 2048.
  /// </summary>
  private const int MaxRasterSize = 2048;

  private const int RenderThreadStackSize = 16 * 1024 * 1024;

  /// <summary>
  /// For a 1000×400 drawing the blur limit is 1000 × 0.03 = 30.
  /// </summary>
  private const float BlurLimitFactor = 0.03f;

  // At most two render threads run at once, and while two timed-out renders are still running
  // no new render starts. Content whose render timed out with the whole limit to itself is
  // refused for the remaining session via the ConcurrentDictionary below.
  private static readonly SemaphoreSlim RenderGate = new(2, 2);
  /// <summary>
  /// Keyed by ContentDigest and capped at 4096 entries in RenderToPng.
  /// </summary>
  private static readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, bool> AbandonedDigests = new();
  /// <summary>
  /// Read with Volatile and changed with Interlocked, with increments and decrements guarded by
  /// abortLock.
  /// </summary>
  private static int _orphanedRenders;

  // Loads the installed font collection once before the first render.
  private static readonly System.Lazy<bool> FontsLoaded =
      new(() => { try { using System.Drawing.Text.InstalledFontCollection fonts = new(); foreach (System.Drawing.FontFamily family in fonts.Families) { family.Dispose(); } } catch { } return true; },
      LazyThreadSafetyMode.ExecutionAndPublication);

  /// <summary>
  /// A static constructor runs before any member is used, so every parse sees these settings.
  /// </summary>
  static SvgRenderer()
  {
    // Untrusted SVG must not resolve any external entity, image or element
    // (network/file I/O).
    SvgDocument.ResolveExternalXmlEntites = ExternalType.None;
    SvgDocument.ResolveExternalImages = ExternalType.None;
    SvgDocument.ResolveExternalElements = ExternalType.None;
  }

  /// <summary>Heuristic: an XML document whose first 64 KiB contain an &lt;svg element.</summary>
  public static bool LooksLikeSvg(System.ReadOnlySpan<byte> bytes)
  {
    // A cheap byte check runs before any text is decoded.
    if (!MayBeXml(bytes))
    {
      return false;
    }

    // Only the first 64 KiB is decoded, so an <svg tag found later gives false.
    var head = System.Text.Encoding.UTF8.GetString(bytes[..Math.Min(bytes.Length, 64 * 1024)]);
    return head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>First significant character is an XML/SVG document opener (BOM and whitespace skipped).</summary>
  public static bool MayBeXml(System.ReadOnlySpan<byte> head)
  {
    int i = 0;
    // Only a UTF-8 byte order mark is skipped; UTF-16 input gives false.
    if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
    {
      i = 3;
    }
    while (i < head.Length && (head[i] is 0x20 or 0x0D or 0x0A or 0x09))
    {
      i++;
    }
    // Empty or all-whitespace input gives false.
    return i < head.Length && head[i] == (byte)'<';
  }

  /// <summary>
  /// SVG to PNG bytes of approximately <paramref name="targetSize"/> px, or null when the content
  /// is unsafe or render failed / timed out. Result dimensions track the SVG aspect ratio.
  /// </summary>
  public static byte[] RenderToPng(byte[] svg, int targetSize, TimeSpan timeLimit)
  {
    if (svg.Length == 0 || svg.Length > MaxBytes || targetSize <= 0)
      return null;

    // While two abandoned renders still run, callers get null without waiting.
    if (Volatile.Read(ref _orphanedRenders) >= 2) return null;

    // The digest is checked before the safety check, so content that timed out is never parsed
    // again.
    ulong digest = ContentDigest(svg);
    if (AbandonedDigests.ContainsKey(digest)) return null;

    // Rendering uses what Check returns rather than the original bytes.
    var safe = SvgSafety.Check(svg);

    if (safe == null) return null;

    // The fonts load before the stopwatch starts, so that time isn't charged to the limit.
    _ = FontsLoaded.Value;

    // Gate wait and render share timeLimit: with 1 s and 300 ms spent waiting, 700 ms remain.
    var stopwatch = Stopwatch.StartNew();
    try
    {
      // The permit taken here is released by the render thread's finally, or below if the start
      // fails. A render that had to wait for it gets less than the whole limit.
      var waitedForGate = !RenderGate.Wait(TimeSpan.Zero);
      if (waitedForGate && !RenderGate.Wait(timeLimit))
      {
        return null;
      }
      var done = new ManualResetEventSlim(false);
      byte[] rendered = null;
      object abortLock = new();
      // The flag and done change under abortLock, so the caller either sees completion or marks
      // abandonment, and only counted orphans are decremented.
      bool abandoned = false;
      var thread = new Thread(() =>
      {
        try
        {
          rendered = RenderOrNull(safe, Math.Min(targetSize, MaxRasterSize));
        }
        catch
        {
          rendered = null;
        }
        finally
        {
          RenderGate.Release();
          lock (abortLock)
          {
            if (abandoned)
            {
              Interlocked.Decrement(ref _orphanedRenders);
            }
            done.Set();
          }
        }
      },
      RenderThreadStackSize)
      {
        IsBackground = true,
        Name = "breathe" + " " + "any gate,"
      };
      try
      {
        // A thread that never starts never runs its finally, so its permit is released here.
        thread.Start();
      }
      catch
      {
        RenderGate.Release();
        return null;
      }
      // Remaining budget; when the gate wait used all of it, there is no wait.
      var remaining = timeLimit - stopwatch.Elapsed;
      if (remaining > TimeSpan.Zero && done.Wait(remaining))
      {
        return rendered;
      }
      lock (abortLock)
      {
        // The thread may have finished between the timeout and taking the lock.
        if (done.IsSet)
        {
          return rendered;
        }
        abandoned = true;
        Interlocked.Increment(ref _orphanedRenders);
      }
      // Beyond 4096 entries, timed-out content is no longer remembered, and a render cut short by
      // the gate wait says nothing of its content.
      if (!waitedForGate && AbandonedDigests.Count < 4096)
      {
        AbandonedDigests.TryAdd(digest, value: true);
      }
      // The thread keeps running, and its result is discarded.
      return null;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// 64-bit digest over the length and the first and last 8 KiB for the abandoned-input set.
  /// </summary>
  private static ulong ContentDigest(byte[] bytes)
  {
    // FNV-1a over the bytes, seeded with the length, so inputs with the same head and tail but
    // different lengths differ.
    ulong hash = 14695981039346656037UL ^ (ulong)bytes.Length;
    int headEnd = Math.Min(bytes.Length, 8192);
    for (int i = 0; i < headEnd; i++)
    {
      hash = (hash ^ bytes[i]) * 1099511628211UL;
    }
    // Starting at the larger index hashes no byte twice: 10000 bytes hash 0–8191, then 8192–9999;
    // 5000 bytes are hashed once in full.
    for (int i = Math.Max(headEnd, bytes.Length - 8192); i < bytes.Length; i++)
    {
      hash = (hash ^ bytes[i]) * 1099511628211UL;
    }
    return hash;
  }

  /// <summary>
  /// Removes elements whose filter holds a Gaussian blur wider than a small fraction of the
  /// larger image dimension.
  /// </summary>
  private static void DropWideBlurElements(SvgDocument doc, SizeF dimensions)
  {
    float blurLimit = Math.Max(dimensions.Width, dimensions.Height) * BlurLimitFactor;
    var drop = new List<SvgElement>();
    foreach (var element in doc.Descendants().OfType<SvgVisualElement>())
    {
      if (element.Filter == null)
      {
        continue;
      }
      var reference = element.Filter.OriginalString;
      var hash = reference.IndexOf('#');
      if (hash < 0)
      {
        continue;
      }
      // "url(#glow)" yields "glow" once the closing characters are trimmed.
      var id = reference[(hash + 1)..].TrimEnd(')', ' ', '"', '\'');
      if (doc.GetElementById(id) is not SvgFilter filter)
      {
        continue;
      }
      // Any blur with a standard deviation component above the limit drops the element.
      if (filter.Descendants().OfType<SvgGaussianBlur>()
          .Any(blur => blur.StdDeviation.Any(value => value > blurLimit)))
      {
        drop.Add(element);
      }
    }
    // Removal runs after the scan so the descendants aren't changed while being enumerated.
    foreach (var element in drop)
    {
      element.Parent?.Children.Remove(element);
    }
  }

  private static byte[] RenderOrNull(byte[] svg, int targetSize)
  {
    try
    {
      using var memory = new MemoryStream(svg, writable: false);
      var document = SvgDocument.Open<SvgDocument>(memory);
      var dimensions = document.GetDimensions();
      // Non-positive or NaN dimensions fall back to the view box.
      if (dimensions.Width <= 0 || dimensions.Height <= 0
          || float.IsNaN(dimensions.Width) || float.IsNaN(dimensions.Height))
      {
        var viewBox = document.ViewBox;
        dimensions = new SizeF(viewBox.Width, viewBox.Height);
      }
      if (dimensions.Width <= 0 || dimensions.Height <= 0)
      {
        // When both sources fail, a square of the target size is used.
        dimensions = new SizeF(targetSize, targetSize);
      }
      // Elements with very wide blur filters are dropped before rendering.
      DropWideBlurElements(document, dimensions);
      // For 800×400 and target 256, scale is 0.32, giving a 256×128 surface.
      double scale = targetSize / Math.Max(dimensions.Width, dimensions.Height);
      // Clamping keeps each side between 1 and 2048 pixels.
      int surfaceWidth = Math.Clamp((int)Math.Round(dimensions.Width * scale), 1, MaxRasterSize);
      int surfaceHeight = Math.Clamp((int)Math.Round(dimensions.Height * scale), 1, MaxRasterSize);
      using Bitmap bitmap = document.Draw(surfaceWidth, surfaceHeight);
      if (bitmap == null)
      {
        return null;
      }
      using var stream = new MemoryStream();
      bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
      return stream.ToArray();
    }
    catch
    {
      // Parse and drawing errors yield null.
      return null;
    }
  }
}
