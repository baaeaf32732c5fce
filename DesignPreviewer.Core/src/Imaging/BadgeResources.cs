/*
 * Names of the badge images FormatBadge draws. Each name is the tail of a PNG embedded in this
 * assembly from Imaging/Badges; GdiPlusDecoder.LoadStockMark finds the manifest resource whose name
 * ends in "." plus the value. Several badges may share one name.
 */
namespace DesignPreviewer.Core.Imaging;

/// <summary>Resource names of the embedded badge PNGs, one per badge picture.</summary>
internal static class BadgeResources
{
    /// <summary>Photoshop PSD / PSB.</summary>
    public const string Photoshop = "Photoshop.png";
    /// <summary>InDesign document and PDF exported by InDesign.</summary>
    public const string IndesignPackage = "IndesignPackage.png";
    /// <summary>CorelDRAW and Corel exchange.</summary>
    public const string CorelDraw = "CorelDraw.png";
    /// <summary>Krita.</summary>
    public const string Krita = "Krita.png";
    /// <summary>Figma.</summary>
    public const string Figma = "Figma.png";
    /// <summary>OpenDocument drawing.</summary>
    public const string OpenDocument = "OpenDocument.png";
    /// <summary>IDML package and InCopy document.</summary>
    public const string InDesign = "InDesign.png";
    /// <summary>Adobe XD.</summary>
    public const string Xd = "Xd.png";
    /// <summary>Affinity Designer / Photo / Publisher.</summary>
    public const string Affinity = "Affinity.png";
    /// <summary>Blender.</summary>
    public const string Blender = "Blender.png";
    /// <summary>Clip Studio Paint.</summary>
    public const string ClipStudio = "ClipStudio.png";
    /// <summary>Illustrator and EPS.</summary>
    public const string Illustrator = "Illustrator.png";
    /// <summary>PDF.</summary>
    public const string Pdf = "Pdf.png";
    /// <summary>SVG.</summary>
    public const string Svg = "Svg.png";
}
