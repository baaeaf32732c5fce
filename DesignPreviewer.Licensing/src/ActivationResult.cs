namespace DesignPreviewer.Licensing;

/// <summary>
/// Result of a single ActivationClient.ActivateAsync attempt. Outcome drives the UI; Token is
/// populated on Success, Message optionally carries a server-provided fragment.
/// </summary>
public sealed class ActivationResult {
    /// <summary>
    /// Required, so every ActivationResult names an outcome; init-only keeps Outcome, Token and
    /// Message fixed once built, which keeps IsSuccess and DisplayMessage consistent with each
    /// other. Blocked appends Message after a space, e.g. "Managed by administrator. Contact IT.";
    /// with no Message it ends at "administrator.". Any outcome not listed falls to the last arm,
    /// which shows Message or "Activation failed." when Message is null.
    /// </summary>
    public required ActivationOutcome Outcome { get; init; }

    /// <summary>Populated on <see cref="ActivationOutcome.Success"/>. Empty otherwise.</summary>
    public string? Token { get; init; }

    /// <summary>
    /// Human-readable message fragment. Populated for
    /// <see cref="ActivationOutcome.Blocked"/> (optionally, from the server's
    /// <c>message</c> body field); callers SHOULD fall back to a local string
    /// when null. Empty otherwise.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// True when Outcome is <see cref="ActivationOutcome.Success"/>. Callers
    /// drive their UI off this — `if (result.IsSuccess) Activated()` reads
    /// better than `if (result.Outcome == ActivationOutcome.Success)` when
    /// the caller doesn't need the specific failure code.
    /// </summary>
    public bool IsSuccess => Outcome == ActivationOutcome.Success;

    /// <summary>Fallback English message for each outcome.</summary>
    public string DisplayMessage => Outcome switch {
        ActivationOutcome.Success => "License activated.",
        ActivationOutcome.InvalidSerial => "Invalid serial number.",
        ActivationOutcome.AlreadyActivated => "This serial is already activated on another device.",
        ActivationOutcome.Revoked => "This serial has been revoked.",
        ActivationOutcome.Expired => "This serial has expired.",
        ActivationOutcome.RateLimited => "Too many activation attempts. Try again later.",
        ActivationOutcome.NetworkError => "Could not reach the license server.",
        ActivationOutcome.Blocked => "Managed by administrator." + (Message is null ? "" : " " + Message),
        ActivationOutcome.BadToken => "Invalid activation token.",
        _ => Message ?? "Activation failed.",
    };
}
