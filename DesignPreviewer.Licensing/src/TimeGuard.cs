/*
 * Keeps a high-water mark of the times the licensing code has trusted, in the protected store and
 * its mirror. Observe only ever raises it, and the later of the two copies counts, so setting the
 * clock back or deleting one copy gives no time back. Correct sets it outright from a time the
 * server signed, which also lowers a mark that a clock set forward had pushed too far.
 */
using System.Globalization;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The latest trusted time on record, so that a clock set back cannot revive an expired licence.
/// </summary>
public static class TimeGuard
{
    /// <summary>The storage key of the mark, in the store and in its mirror.</summary>
    private const string StorageKey = "ShellStateH";

    /// <summary>Raises the mark to the given time when that is later than the mark.</summary>
    public static void Observe(DateTimeOffset trustedUtc)
    {
        if (Mark() is { } mark && mark >= trustedUtc)
        {
            return;
        }

        ProtectedStorage.WriteBoth(StorageKey, trustedUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>The later of the given time and the mark.</summary>
    public static DateTimeOffset EffectiveNow(DateTimeOffset nowUtc) =>
        Mark() is { } mark && mark > nowUtc ? mark : nowUtc;

    /// <summary>Sets the mark to a time the server signed, even when that is earlier.</summary>
    public static void Correct(DateTimeOffset signedUtc) =>
        ProtectedStorage.WriteBoth(StorageKey, signedUtc.ToString("O", CultureInfo.InvariantCulture));

    /// <summary>The later of the two stored copies; null when neither reads as a time.</summary>
    private static DateTimeOffset? Mark()
    {
        var primary = Parse(ProtectedStorage.Read(StorageKey));
        var mirror = Parse(ProtectedStorage.ReadMirror(StorageKey));
        return primary is null || (mirror is not null && mirror > primary) ? mirror : primary;
    }

    private static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : null;
}
