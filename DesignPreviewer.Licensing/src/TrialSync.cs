/*
 * Gates and runs one trial sync. IsNeeded checks the licence state, any stored statement and the
 * fingerprint. RunAsync calls it first, asks the client with the recorded trial start, then stores
 * the statement together with the nonce the client made. Every exception is swallowed, becoming
 * false or Unreachable.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// Decides whether to ask the site, asks, and writes the answer.
///
/// <para>Always resolves; never throws.</para>
/// </summary>
public static class TrialSync
{
    /// <summary>
    /// True when there is something worth asking about.
    ///
    /// <para>That is when the trial has started, the subscription has not
    /// ended, no statement is stored yet, and the machine gives at least three
    /// parts to be recognised by.</para>
    /// </summary>
    public static bool IsNeeded(LicenseService service)
    {
        try
        {
            var state = service.GetStatus().State;
            if (state is LicenseState.NotStarted or LicenseState.SubscriptionEnded)
            {
                return false;
            }

            if (TrialStatements.Stored() is not null)
            {
                return false;
            }

            // Null and empty entries are not counted, so four entries with two of them blank give
            // 2, and no request is made.
            return TrialStatements.Machine().AsArray().Count(static part => !string.IsNullOrEmpty(part)) >= 3;
        }
        catch
        {
            // A failure while checking reads as nothing to do, so RunAsync then returns NotNeeded
            // rather than asking.
            return false;
        }
    }

    /// <summary>
    /// Asks for the signed statement and writes whatever comes back.
    ///
    /// <para><see cref="TrialSyncOutcome.Recorded"/> means a new statement was
    /// written. <see cref="TrialSyncOutcome.Unreachable"/> means nothing worth
    /// saying was heard - the caller should not decide anything from a
    /// connection failure.</para>
    /// </summary>
    public static async Task<TrialSyncOutcome> RunAsync(
        LicenseService service,
        TrialClient? client = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsNeeded(service))
            {
                return TrialSyncOutcome.NotNeeded;
            }

            var client2 = client ?? new TrialClient();
            var answer = await client2.AskAsync(TrialStatements.Machine(), TrialManager.RecordedStart(), cancellationToken);

            if (answer.Outcome != TrialSyncOutcome.Recorded)
            {
                return answer.Outcome;
            }

            // Statement is non-null here because Recorded is only built from a JSON string value.
            // If Store refuses it, a good reply still ends as Unavailable.
            return TrialStatements.Store(answer.Statement!, answer.Nonce)
                ? TrialSyncOutcome.Recorded
                : TrialSyncOutcome.Unavailable;
        }
        catch
        {
            return TrialSyncOutcome.Unreachable;
        }
    }
}
