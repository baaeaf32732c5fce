/*
 * Lists the possible licence sync results; NoLicence is the zero, default value.
 */
using System.Net.Http.Json;

namespace DesignPreviewer.Licensing;

public enum LicenseSyncOutcome
{
    NoLicence,
    Active,
    Ended,
    Revoked,
    Unreachable,
    Refused,
    Moved
}
