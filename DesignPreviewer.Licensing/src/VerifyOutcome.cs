/*
 * Lists the possible revalidation results; Valid is zero, so an unassigned VerifyOutcome reads as
 * Valid.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

public enum VerifyOutcome
{
    Valid,
    Revoked,
    Unreachable,
    Expired,
    Refused,
    Moved
}
