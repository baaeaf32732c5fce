/*
 * Declares four independent enums for licence check verdicts, licence kinds, notices and overall
 * states; none refers to another.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

public enum LicenseVerdict
{
    Valid,
    Malformed,
    SignatureInvalid,
    WrongMachine,
    Expired
}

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
    TrialEndingSoon,
    TrialLastDay,
    TrialEnded,
    YearlyEnded
}

public enum LicenseState
{
    Licensed,
    Trial,
    Expired,
    SubscriptionEnded
}
