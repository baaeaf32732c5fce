/*
 * Names the fields of a signed trial statement's JSON payload and the kind value that marks it as
 * one, as TrialStatements reads them.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// The field names and kind value of a signed trial statement.
/// </summary>
internal static class LicensePayloadSchema
{
    /// <summary>The field that says what kind of statement the payload is.</summary>
    public const string FieldKind = "kind";

    /// <summary>The kind value of a trial statement.</summary>
    public const string KindTrial = "trial";

    /// <summary>The field holding when the trial began.</summary>
    public const string FieldIssuedAt = "issuedAt";

    /// <summary>The field holding when the statement was signed.</summary>
    public const string FieldSignedAt = "signedAt";

    /// <summary>The field holding the machine's four hashed components.</summary>
    public const string FieldMachine = "machine";

    /// <summary>The field echoing the nonce of the request the statement answers.</summary>
    public const string FieldRequestNonce = "nonce";
}
