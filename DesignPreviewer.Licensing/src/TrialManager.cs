/*
 * Records when the trial began in three protected copies (the per-user store, its mirror and the
 * machine-wide record) and reads back the earliest of them, so a later or missing value in one
 * copy does not move the start. EnsureMachineRecord seeds the machine-wide copy once from the
 * per-user copies, and RecordedStart merges all three. Earlier and ParseTimestamp treat any
 * missing or unreadable copy as absent. Reset clears the per-user copies and the stored trial
 * statement but leaves the machine-wide record in place.
 */
using System.Globalization;

namespace DesignPreviewer.Licensing;

/// <summary>
/// A trial period of a fixed number of days that starts running the first time the application
/// is used on a machine. The start is recorded in the protected storage of
/// <see cref="ProtectedStorage"/>: in the person's own store, in its mirror and machine-wide.
/// </summary>
public sealed partial class TrialManager
{
    /// <summary>How long the trial lasts: fifteen days from the first use.</summary>
    public const int TrialDays = 15;

    /// <summary>The storage key under which the start of the trial is kept.</summary>
    private const string PrimaryKey = "ShellStateA";

    /// <summary>A further storage key of the trial state, cleared by <see cref="Reset"/>.</summary>
    private const string SecondaryKey = "ShellStateB";

    /// <summary>A further storage key of the trial state, cleared by <see cref="Reset"/>.</summary>
    private const string TertiaryKey = "ShellStateC";

    /// <summary>
    /// Called with a short event description when a copy of the trial state cannot be saved.
    /// </summary>
    public static Action<string>? DiagnosticLog;

    private static long lastMonotonicMilliseconds;

    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(6);

    /// <summary>The monotonic clock, in milliseconds since the system started.</summary>
    public static Func<long> MonotonicMilliseconds = () => Environment.TickCount64;

    /// <summary>
    /// The first call that finds no readable machine-wide record writes one, and every later call
    /// returns at once, so that record keeps the first start it was given.
    /// </summary>
    public static void EnsureMachineRecord(DateTimeOffset nowUtc)
    {
        try
        {
            // A machine-wide value that exists but does not parse counts as missing, and it is
            // overwritten below.
            if (ParseTimestamp(ProtectedStorage.ReadMachine(PrimaryKey)) is not null)
            {
                return;
            }

            // Adopt the earlier of the person's copy and its mirror as the start rather than
            // counting again, and never a future date.
            var started = Earlier(
                ReadTimestamp(PrimaryKey),
                ParseTimestamp(ProtectedStorage.ReadMirror(PrimaryKey))) ?? nowUtc;

            // If the copies say tomorrow and nowUtc is today, today is written, because a start in
            // the future would lengthen the trial.
            if (started > nowUtc)
            {
                started = nowUtc;
            }

            // The round-trip "O" format keeps the offset and full precision, so ParseTimestamp
            // reads back exactly the value written.
            ProtectedStorage.WriteMachine(PrimaryKey, FormatTimestamp(started));
        }
        catch
        {
            // The machine-wide record is only a further copy: failing to write it cannot block
            // the start of the trial.
        }
    }

    /// <summary>The earliest start of the trial on record across its copies, if any.</summary>
    public static DateTimeOffset? RecordedStart()
    {
        try
        {
            // Any absent copy drops out of the comparison, and the result is null only when all
            // three are absent. For example, a user copy of the 3rd, a mirror of the 1st and no
            // machine record give the 1st.
            return Earlier(Earlier(
                ReadTimestamp(PrimaryKey),
                ParseTimestamp(ProtectedStorage.ReadMirror(PrimaryKey))),
                ParseTimestamp(ProtectedStorage.ReadMachine(PrimaryKey)));
        }
        catch
        {
            // A storage failure reads as no recorded start.
            return null;
        }
    }

    /// <summary>
    /// Stores the text in the protected store, ignoring a failure. The type of the exception
    /// that was ignored goes to <see cref="DiagnosticLog"/>.
    /// </summary>
    private static void WriteState(string key, string value)
    {
        try
        {
            ProtectedStorage.Write(key, value);
        }
        catch (Exception error)
        {
            // The delegate is copied once, so the null check and the call use the same value even
            // if another thread changes DiagnosticLog in between.
            var log = DiagnosticLog;
            if (log is null)
            {
                return;
            }

            // Only the key and the exception's type name are passed on, never the exception
            // message.
            log($"{StateFileNames.Buffer}{key}{StateFileNames.Failed}{error.GetType().Name}{StateFileNames.Ignored}");
        }
    }

    /// <summary>
    /// Resets the trial. Intended for development and support use: once a license is installed,
    /// none of this matters.
    /// </summary>
    public static void Reset()
    {
        // The machine-wide record is not deleted here, so the start recorded there survives a
        // reset.
        foreach (var key in new[] { PrimaryKey, SecondaryKey, TertiaryKey })
        {
            ProtectedStorage.Delete(key);
            ProtectedStorage.DeleteMirror(key);
        }

        TrialStatements.Forget();
    }

    /// <summary>
    /// Null means "not recorded", so the other value wins. On a tie the right value is returned,
    /// and it is equal anyway.
    /// </summary>
    private static DateTimeOffset? Earlier(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null)
        {
            return right;
        }

        if (right is null)
        {
            return left;
        }

        return left.Value < right.Value ? left : right;
    }

    /// <summary>The later of the two, when both are recorded.</summary>
    private static DateTimeOffset? Later(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null)
        {
            return right;
        }

        if (right is null)
        {
            return left;
        }

        return left.Value > right.Value ? left : right;
    }

    private static string FormatTimestamp(DateTimeOffset value) =>
        value.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset? ReadTimestamp(string key) =>
        ParseTimestamp(ProtectedStorage.Read(key));

    private static DateTimeOffset? ParseTimestamp(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal gives the
        // result offset zero. Text that does not parse becomes null, just like a missing copy.
        return DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var value)
                ? value
                : null;
    }
}
