/*
 * The accessors through which the licensing code reaches its fixed strings: the two storage keys
 * of LicenseService, the separator of its move list, the separator of a token's two halves and
 * the public key that verifies a signature. Each returns the same text on every call.
 */
namespace SellaLio.Licensing.Interop.Crypt0x3;

#pragma warning disable CS8981 // The accessor names are the ones the callers use.

/// <summary>
/// The fixed strings of the licensing code, one accessor each.
/// </summary>
internal static class bm
{
    /// <summary>The storage key of the single held licence token.</summary>
    internal static string ac() => "ShellStateL";

    /// <summary>The storage key of the serials moved away from this machine.</summary>
    internal static string aD() => "ShellStateK";

    /// <summary>The separator between a serial and its move time, the last '|' of a line.</summary>
    internal static string BU() => "|";

    /// <summary>The separator between a token's payload and its signature.</summary>
    internal static string ad() => ".";

    /// <summary>The public key that licence tokens and trial statements are verified with.</summary>
    internal static string aE() => DesignPreviewer.Licensing.LicenseValidator.EmbeddedPublicKey;
}
