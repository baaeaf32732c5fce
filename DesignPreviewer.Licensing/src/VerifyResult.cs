namespace DesignPreviewer.Licensing;

/// <summary>Result of ActivationClient.VerifyAsync. Outcome + optional Token and Nonce.</summary>
public sealed record VerifyResult(VerifyOutcome Outcome, string? Token, string? Nonce);
