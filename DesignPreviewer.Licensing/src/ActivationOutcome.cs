/*
 * Declares the possible results of a serial activation attempt; Success is the zero value, so
 * default(ActivationOutcome) is Success.
 */
using System.Text.Json;

namespace DesignPreviewer.Licensing;

public enum ActivationOutcome
{
    Success,
    InvalidSerial,
    AlreadyActivated,
    Revoked,
    Expired,
    RateLimited,
    NetworkError,
    ServerError,
    BadToken,
    Blocked
}
