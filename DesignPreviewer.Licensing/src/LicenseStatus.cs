/*
 * Holds what LicenseService.GetStatus concluded: the state, and either the held licence's details
 * or the trial's remaining time. Fields that do not apply to the state stay at their defaults.
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// The licensing state of this machine at one moment, as <see cref="LicenseService.GetStatus()"/>
/// reports it.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>Activated, subscription ended, trial running or trial over.</summary>
    public required LicenseState State { get; init; }

    /// <summary>The licence holder's name; null during the trial.</summary>
    public string? CustomerName { get; init; }

    /// <summary>The licence serial; null during the trial.</summary>
    public string? Serial { get; init; }

    /// <summary>The kind of licence; null during the trial.</summary>
    public LicenseType? Type { get; init; }

    /// <summary>When the held token was issued; null during the trial.</summary>
    public DateTimeOffset? ActivatedUtc { get; init; }

    /// <summary>When the licence ends; null for a perpetual licence and during the trial.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>The token's binding policy bits, sent back to the server when it is verified.</summary>
    public int? Binding { get; init; }

    /// <summary>Whole days left in the trial; zero outside it.</summary>
    public int TrialDaysRemaining { get; init; }

    /// <summary>The exact time left in the trial; zero outside it.</summary>
    public TimeSpan TrialTimeRemaining { get; init; }
}
