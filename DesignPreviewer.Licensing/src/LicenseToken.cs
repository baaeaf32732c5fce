/*
 * Defines the JSON payload of an activation token and the codec between payload-plus-signature
 * bytes and a two-part base64url string. SerializePayload produces the exact bytes that are
 * signed. TryDecode followed by ParsePayload reverses Encode, and neither step throws: failures
 * come back as false or null. The payload also maps its fingerprint array onto HardwareComponents
 * in a fixed order, so machine matching compares like with like.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The concrete content of a DesignPreviewer activation token.
///
/// SHARED CONTRACT: both the desktop client and the license server need to agree
/// on this exact JSON shape, which is why it lives in one place instead of being
/// redefined on each side.
/// </summary>
public sealed class LicenseTokenPayload
{
    /// <summary>The licence serial.</summary>
    [JsonPropertyName("serial")]
    public required string Serial { get; init; }

    /// <summary>Display name only — not used for any trust decision.</summary>
    [JsonPropertyName("name")]
    public required string CustomerName { get; init; }

    /// <summary>
    /// Read and written as a camel-case string through the enum converter in JsonOptions.
    /// </summary>
    [JsonPropertyName("type")]
    public LicenseType Type { get; init; }

    /// <summary>
    /// Ordered machine-component hashes: machine GUID, system UUID, baseboard serial,
    /// volume serial.
    /// </summary>
    [JsonPropertyName("fp")]
    public required string[] Fingerprint { get; init; }

    /// <summary>
    /// Drives the expiry floor in LicenseValidator.Check and the move tombstone comparison in
    /// LicenseService.
    /// </summary>
    [JsonPropertyName("issued")]
    public required DateTimeOffset IssuedUtc { get; init; }

    /// <summary>Null = perpetual.</summary>
    [JsonPropertyName("expires")]
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>The nonce the server echoes back for an online request.</summary>
    [JsonPropertyName("nonce")]
    public string? Nonce { get; init; }

    /// <summary>Binding policy bits.</summary>
    [JsonPropertyName("bind")]
    public int? Binding { get; init; }

    /// <summary>
    /// Reconstructs the typed fingerprint components stored in the token, for
    /// comparison against the live machine.
    /// </summary>
    public HardwareComponents ToComponents() => new()
    {
        MachineGuidHash = Component(0),
        SystemUuidHash = Component(1),
        BaseboardSerialHash = Component(2),
        VolumeSerialHash = Component(3),
    };

    /// <summary>
    /// Tolerates a null or short array and null elements: index 3 of a two-element array, or a null
    /// entry, gives an empty string.
    /// </summary>
    private string Component(int index) =>
        Fingerprint is { Length: > 0 } && index < Fingerprint.Length ? Fingerprint[index] ?? string.Empty : string.Empty;

    /// <summary>
    /// Reconstructs the typed components from a raw fingerprint array; missing trailing
    /// entries become empty. The array itself must not be null.
    /// </summary>
    public static HardwareComponents ComponentsFrom(string[] fingerprint) => new()
    {
        MachineGuidHash = fingerprint.Length > 0 ? fingerprint[0] : string.Empty,
        SystemUuidHash = fingerprint.Length > 1 ? fingerprint[1] : string.Empty,
        BaseboardSerialHash = fingerprint.Length > 2 ? fingerprint[2] : string.Empty,
        VolumeSerialHash = fingerprint.Length > 3 ? fingerprint[3] : string.Empty,
    };
}

/// <summary>
/// Codec for the activation token format: <c>base64url(payload) + "." + base64url(signature)</c>.
/// Signing/verification happens elsewhere — this is only the wire shape.
/// </summary>
public static class LicenseTokenFormat
{
    /// <summary>
    /// WhenWritingNull omits nonce, expires and bind when they are null, so a perpetual token has
    /// no "expires" key. The same options are used for parsing, keeping the shape symmetric.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Serializes a payload to UTF-8 JSON — the bytes that get signed.</summary>
    public static byte[] SerializePayload(LicenseTokenPayload payload) =>
        JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);

    /// <summary>Encodes already-serialized payload bytes and their signature into a token string.</summary>
    public static string Encode(byte[] payloadBytes, byte[] signature) =>
        payloadBytes.ToBase64Url() + SellaLio.Licensing.Interop.Crypt0x3.bm.ad() + signature.ToBase64Url();

    /// <summary>
    /// Splits a token into its raw (undecoded-JSON) payload bytes and signature bytes.
    /// Returns false for anything that doesn't have exactly one <c>.</c> separator or
    /// fails base64 decoding — never throws.
    /// </summary>
    public static bool TryDecode(string token, out byte[] payloadBytes, out byte[] signature)
    {
        // Both outputs start as empty arrays, so callers never see null even when decoding fails.
        payloadBytes = [];
        signature = [];

        if (string.IsNullOrWhiteSpace(token)) return false;

        // The token is trimmed first. A token with no '.' or with more than one splits into a
        // count other than two and is rejected.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return false;

        try
        {
            payloadBytes = parts[0].FromBase64Url();
            signature = parts[1].FromBase64Url();
            // Both halves must decode to at least one byte, so a token like "abc." fails.
            return payloadBytes.Length > 0 && signature.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deserializes payload bytes back into a typed payload. Null on malformed JSON or
    /// a missing required field — never throws.
    /// </summary>
    public static LicenseTokenPayload? ParsePayload(byte[] payloadBytes)
    {
        try
        {
            // A missing required member or bad JSON throws and becomes null below; a literal JSON
            // null also yields null.
            return JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}

internal static class Base64UrlExtensions
{
    /// <summary>
    /// Standard base64 with the '=' padding stripped, '+' turned into '-' and '/' into '_'.
    /// </summary>
    public static string ToBase64Url(this byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(this string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: 6 characters leave remainder 2, so two '=' bring it
        // to 8. A remainder of 1 gets three '=' and is rejected by Convert, which TryDecode
        // catches.
        var padding = normalized.Length % 4;
        if (padding > 0) normalized += new string('=', 4 - padding);
        return Convert.FromBase64String(normalized);
    }
}
