/*
 * Lists the possible trial sync results; NotNeeded is the zero, default value.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DesignPreviewer.Licensing;

public enum TrialSyncOutcome
{
    NotNeeded,
    Recorded,
    Unreachable,
    Unavailable
}
