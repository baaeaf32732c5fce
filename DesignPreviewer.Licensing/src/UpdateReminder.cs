/*
 * Saves the update-reminder state as one line of three bar-separated fields: the notify day, the
 * tick count of the last check, and the pending version. It reads that line back leniently, so a
 * malformed field becomes null instead of raising an error. UpdateReminder takes a parsed state
 * with the running version and the current time, decides whether to contact the server, and
 * returns new states. Records are never mutated, so the only state shared between starts is the
 * saved line.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The persisted update-reminder state: the day the user was last notified, the instant of
/// the last check and the pending version as the server sent it.
/// </summary>
public sealed record UpdateReminderState(
    DateOnly? NotifiedOn,
    DateTimeOffset? CheckedUtc,
    string? PendingVersion)
{
    public static readonly UpdateReminderState Empty = new(null, null, null);

    /// <summary>
    /// A null value becomes an empty field, so Empty serialises to two bars. CheckedUtc is stored
    /// as UTC ticks without its offset, and Parse rebuilds it with a zero offset.
    /// </summary>
    public string Serialise() => string.Join('|',
        NotifiedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
        CheckedUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        PendingVersion ?? string.Empty);

    public static UpdateReminderState Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Empty;

        // Any count other than exactly three fields yields Empty. With the right count, each field
        // is validated alone, so one bad field nulls only itself.
        var parts = raw.Split('|');
        if (parts.Length != 3)
            return Empty;

        return new UpdateReminderState(
            NotifiedOn: DateOnly.TryParseExact(parts[0], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null,
            CheckedUtc: long.TryParse(parts[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var ticks)
                        && ticks > 0
                        && ticks < DateTimeOffset.MaxValue.UtcTicks
                ? new DateTimeOffset(ticks, TimeSpan.Zero)
                : null,
            PendingVersion: Version.TryParse(parts[2], out _) ? parts[2] : null);
    }

    /// <summary>
    /// Prints all three members inside braces, and a null member prints as nothing.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("UpdateReminderState");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(NotifiedOn));
        builder.Append(" = ");
        builder.Append(NotifiedOn);
        builder.Append(", ");

        builder.Append(nameof(CheckedUtc));
        builder.Append(" = ");
        builder.Append(CheckedUtc);
        builder.Append(", ");

        builder.Append(nameof(PendingVersion));
        builder.Append(" = ");
        builder.Append(PendingVersion);

        return true;
    }
}

/// <summary>
/// Decides whether a start may ask the update server again and how the reminder state
/// changes after an answer.
/// </summary>
public static class UpdateReminder
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// No ask once the user has been notified today; otherwise an ask when a newer build is
    /// pending, when no check has been made yet, or when the last check is in the future or
    /// at least <see cref="CheckInterval"/> old.
    /// </summary>
    public static bool ShouldAskServer(
        UpdateReminderState state,
        Version current,
        DateTimeOffset nowUtc,
        DateOnly today)
    {
        // Being notified today or on a later day blocks every ask, even when a newer build is
        // pending.
        if (state.NotifiedOn is { } seen && seen >= today)
            return false;

        // A pending newer build skips the six-hour wait. For example, pending 2.1 against current
        // 2.0 asks again at once.
        if (PendingNewerThan(state.PendingVersion, current))
            return true;

        // A stamp after now counts as due instead of blocking. A check five hours old gives false,
        // and one six hours old gives true.
        return state.CheckedUtc is not { } lastChecked
               || lastChecked > nowUtc || nowUtc - lastChecked >= CheckInterval;
    }

    /// <summary>A refusal on a build that is current discharges anything pending.</summary>
    public static UpdateReminderState AfterUpToDate(UpdateReminderState state, DateTimeOffset nowUtc)
        => state with { CheckedUtc = nowUtc, PendingVersion = null };

    /// <summary>
    /// Records that the user was told today about the given version.
    /// </summary>
    public static UpdateReminderState AfterNotified(
        UpdateReminderState state, string version, DateTimeOffset nowUtc, DateOnly today)
        => new(NotifiedOn: today, CheckedUtc: nowUtc, PendingVersion: version);

    /// <summary>
    /// A null, unparsable or equal version counts as not newer.
    /// </summary>
    private static bool PendingNewerThan(string? candidate, Version current)
        => Version.TryParse(candidate, out var version) && version > current;
}
