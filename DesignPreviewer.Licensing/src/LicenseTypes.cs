/*
 * Declares three independent enums for licence kinds, notices and overall states; none refers to
 * another.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

public enum LicenseType
{
    Single,
    Team
}

public enum LicenseNotice
{
    /// <summary>
    /// None is the zero value, so default(LicenseNotice) is None.
    /// </summary>
    None,
    TrialEnding,
    TrialLastDay,
    TrialExpired,
    LicenseEnded
}

public enum LicenseState
{
    Activated,
    TrialActive,
    TrialExpired,
    SubscriptionEnded,
    NotStarted
}
