/*
 * Reads a line-based update manifest into this record and checks its RSA signature. Parse pulls
 * each field by name, lower-cases the digest, and leaves absent fields null or Size at 0.
 * IsSignedBy rejects such gaps before any cryptography, then verifies a PKCS#1 v1.5 SHA-256
 * signature over SignedText, which rebuilds the signed lines from the parsed values. Any
 * difference between those values and the text the signer used makes verification fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The file the update checker reads to see what is out there, and the check
/// that what was downloaded is what it says it is.
/// </summary>
/// <remarks>
/// <para>The signed part is the contents given in <see cref="SignedText"/>,
/// in that order.</para>
///
/// <para>A manifest that cannot be checked answers no rather than yes.</para>
/// </remarks>
/// <param name="Version">The app version the file gives.</param>
/// <param name="File">The file name, on its own, no path.</param>
/// <param name="Size">The size of the file, in bytes.</param>
/// <param name="Sha256">Hex digest of the file.</param>
/// <param name="Signature">Standard base64 of the signature over <see cref="SignedText"/>.</param>
public sealed record UpdateManifest(string Version, string File, long Size, string Sha256, string Signature)
{
    /// <summary>
    /// The public half of the key that signs the manifest.
    /// </summary>
    public const string PublicKeyBase64 =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA4EgC/YHR+JZBmY01FXnV1MwzNTCdiBerAjGRxJunUrieqhzVpbjAmPVeGNt3SQLUvwFVz8zeOwMxR71uCCOGGvwIP8B3qhaaNlQuB47Ii0h2UGxvfW9JX1aLFr3Y5iEa6abRvnyCHaghI8Nr"
        + "+d9MeLpEUZbmuPHXl0pSSYcvuIt8AECai2Fq+kNH2T3ta3PxiJ39VDZ6c0cp770RbLrrHe8PS3UePh32OCl5COd1iHMj3g9G6fZEuPuT2btjrh/RyGNS563az8iU9"
        + "/63vpTIFhw6qcBLfi2u0auEtQ8eqjzZPhTaaTaXa0GN8J8XvOG5Wxir6Hb6Blfk0wEvPrXBZZG6XvRvczyTiW9NsQujgQk4w6dUruNRL9sjLfw7hQC0gbOjti50qI"
        + "LoOJfXW4s9XAdl56NpVkJjc0KmVmhbCcffiXYAj2+tKoM8m/RaAJYSTLjefkN+M8JxAgOZbTqxrTQkp2jk10ZH9bfoKrY87qzsDu/sp4liZXMObsONfquRAgMBAAE=";

    /// <summary>
    /// What was signed, in the same words the generation script signs.
    /// </summary>
    public string SignedText =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"DesignPreviewer-update\nversion: {Version}\nfile: {File}\nsize: {Size}\nsha256: {Sha256}\n");

    /// <summary>True when the manifest is signed with the key built into the app.</summary>
    public bool IsGenuine => IsSignedBy(PublicKeyBase64);

    /// <summary>Whether the signature is over the contents, with the given key.</summary>
    public bool IsSignedBy(string publicKeyBase64)
    {
        // Fields that Parse left null, and a Size of 0 from an unreadable size line, stop here. A
        // negative Size is rejected too.
        if (string.IsNullOrWhiteSpace(Signature) || string.IsNullOrWhiteSpace(File) || Size <= 0 || string.IsNullOrWhiteSpace(Sha256))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            // The key is DER SubjectPublicKeyInfo in base64. Bad key base64, an unreadable key or
            // bad signature base64 all throw, and the catch turns them into false.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);

            // The bytes verified are the UTF-8 of SignedText. Under the invariant culture, Size
            // prints as plain digits, for example "size: 1048576".
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(SignedText),
                Convert.FromBase64String(Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads the file. Nothing where the text is blank or the version is missing.</summary>
    public static UpdateManifest? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var version = Field(text, "version");
        if (version is null)
        {
            return null;
        }

        // Size uses NumberStyles.None, so "1048576" parses, but "1,000" or a value with a sign or
        // trailing spaces gives 0, which IsSignedBy rejects.
        return new UpdateManifest(
            Version: version,
            File: Field(text, "file")!,
            Size: long.TryParse(Field(text, "size"), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var size) ? size : 0L,
            Sha256: Field(text, "sha256")?.ToLowerInvariant()!,
            Signature: Field(text, "signature")!);
    }

    static string? Field(string text, string name)
    {
        // Matches the first line that starts with the name, after optional spaces or tabs,
        // followed by ":" or "=". The value is the rest of that line, so "  size = 1048576" yields
        // "1048576". A later line with the same name is ignored.
        var match = Regex.Match(text, @"^[^\S\r\n]*" + name + @"[^\S\r\n]*[:=][^\S\r\n]*([^\r\n]+)",
            RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : null;
    }
}
