/*
 * The fixed pieces of the message TrialManager hands to its DiagnosticLog when a copy of the trial
 * state cannot be saved, for example "[TrialManager] saving ShellStateA failed: IOException,
 * ignored".
 */
namespace DesignPreviewer.Licensing;

/// <summary>
/// The text around the key and the exception type in TrialManager's diagnostic message.
/// </summary>
internal static class StateFileNames
{
    public const string Buffer = "[TrialManager] saving ";

    public const string Failed = " failed: ";

    public const string Ignored = ", ignored";
}
