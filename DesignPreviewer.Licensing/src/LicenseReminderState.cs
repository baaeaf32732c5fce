/*
 * Saves the licence-reminder state as one line of three bar-separated fields: the day the last
 * card was shown, the notice it showed, and the period it was shown for. The period comes last
 * and may itself hold bars. The line is read back leniently, so a malformed field becomes null or
 * None instead of raising an error.
 */
using System.Globalization;

namespace DesignPreviewer.Licensing;

/// <summary>
/// The persisted record of the last licence card: the day it was shown, its notice and the
/// trial or licence period it was shown for.
/// </summary>
public sealed record LicenseReminderState(
    DateOnly? ShownOn,
    LicenseNotice Notice,
    string? Period)
{
    public static readonly LicenseReminderState Empty = new(null, LicenseNotice.None, null);

    /// <summary>
    /// A null value becomes an empty field, so Empty serialises to "|None|".
    /// </summary>
    public string Serialise() => string.Join('|',
        ShownOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
        Notice.ToString(),
        Period ?? string.Empty);

    public static LicenseReminderState Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Empty;

        // Fewer than three fields yields Empty. Each field is validated alone, so one bad field
        // clears only itself.
        var parts = raw.Split('|', 3);
        if (parts.Length != 3)
            return Empty;

        return new LicenseReminderState(
            ShownOn: DateOnly.TryParseExact(parts[0], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null,
            Notice: Enum.TryParse<LicenseNotice>(parts[1], out var notice) && Enum.IsDefined(notice)
                ? notice
                : LicenseNotice.None,
            Period: parts[2].Length > 0 ? parts[2] : null);
    }
}
