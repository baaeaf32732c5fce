/*
 * Messages that the parsers put into the exceptions they throw, each kept here once so that every
 * place raising the same error shows the same text.
 */
namespace DesignPreviewer.Core;

/// <summary>
/// Exception messages of the parsers.
/// </summary>
internal static class Strings
{
    /// <summary>The input is neither a ZIP archive nor a RIFF file, so it is no CorelDRAW file.</summary>
    internal const string NotCdr = "Invalid CDR file: the RIFF root is missing.";
}
