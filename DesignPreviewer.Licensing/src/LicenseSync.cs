/*
 * Runs one online check of the held licence and turns the server's answer into a
 * LicenseSyncOutcome. It reads the status from LicenseService and sends the serial, activation
 * time and binding bits to ActivationClient.VerifyAsync. Only a Revoked or Moved answer calls
 * RemoveLicence, which tombstones the serial before clearing it. Valid and Expired answers may
 * carry a re-signed token, which must pass ApplyServerToken before it replaces the stored one.
 * Refused and unreachable answers change nothing locally.
 */
using SellaLio.Licensing.Interop;

namespace DesignPreviewer.Licensing;

/// <summary>
/// What a startup verification concluded — the app maps the outcomes to user-facing notices.
/// </summary>
public enum LicenseSyncOutcome
{
    /// <summary>No stored licence, or one the local checks no longer accept: nothing happened.</summary>
    NoLicence,

    /// <summary>Verification completed and the licence is still active.</summary>
    Unchanged,

    /// <summary>The subscription has ended.</summary>
    Ended,

    /// <summary>The server revoked the licence since it was activated: it has been removed and trial mode begins.</summary>
    Revoked,

    /// <summary>The server says this licence is active on another machine — it has been removed from this one.</summary>
    Moved,

    /// <summary>The server was reachable but did not answer this verification — safe to retry later.</summary>
    Refused,

    /// <summary>The server could not be reached (offline or down).</summary>
    Unreachable,
}

/// <summary>
/// Startup verification of an activated licence against its server.
/// <para>
/// Being offline never invalidates an activation: only a definitive "revoked" or "moved"
/// answer from the server removes the licence from this machine.
/// </para>
/// </summary>
public static class LicenseSync
{
    public static async Task<LicenseSyncOutcome> RunAsync(
        LicenseService service,
        ActivationClient? client = null,
        CancellationToken cancellationToken = default)
    {
        // SubscriptionEnded is checked as well as Activated, so a Valid answer can bring an ended
        // subscription back; trial states return before any network call.
        var status = service.GetStatus();
        if (status.State != LicenseState.Activated && status.State != LicenseState.SubscriptionEnded)
            return LicenseSyncOutcome.NoLicence;
        if (string.IsNullOrWhiteSpace(status.Serial))
            return LicenseSyncOutcome.NoLicence;

        // A new client is created when none is passed in, which lets callers supply their own.
        var result = await (client ?? new ActivationClient())
            .VerifyAsync(status.Serial, cancellationToken, status.ActivatedUtc, status.Binding);

        switch (result.Outcome)
        {
            case VerifyOutcome.Revoked:
                service.RemoveLicence();

                return LicenseSyncOutcome.Revoked;

            case VerifyOutcome.Moved:
                service.RemoveLicence();

                return LicenseSyncOutcome.Moved;

            case VerifyOutcome.Valid:
                // Apply the server's re-signed token, nonce- and machine-checked locally —
                // never trust the transport alone.
                if (result.Token is not null)
                    service.ApplyServerToken(result.Token, result.Nonce);

                // Status is re-read because ApplyServerToken may refuse the token (nonce or serial
                // mismatch), leaving the old token to decide. A still-expired stored token
                // therefore reports Ended despite the Valid answer.
                return service.GetStatus().State == LicenseState.Activated
                    ? LicenseSyncOutcome.Unchanged
                    : LicenseSyncOutcome.Ended;

            case VerifyOutcome.Expired:
                if (result.Token is not null)
                    service.ApplyServerToken(result.Token, result.Nonce);

                // Ended is reported whether or not the returned token was applied.
                return LicenseSyncOutcome.Ended;

            case VerifyOutcome.Refused:
                return LicenseSyncOutcome.Refused;

            // Any other outcome, including unrecognised values, counts as Unreachable and leaves
            // the licence untouched.
            default:
                return LicenseSyncOutcome.Unreachable;
        }
    }
}
