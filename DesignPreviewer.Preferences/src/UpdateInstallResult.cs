/*
 * Carries the result of handing an update to the installer. Only Failed has a reason, which
 * UpdateInstaller builds from a fixed message or an exception's message. Started and Cancelled
 * carry none, so a caller decides what to show from Outcome alone.
 */
namespace DesignPreviewer.Preferences;

/// <summary>What happened when an update was handed to the installer, kept separate from "there is no update" so a failed transfer is reported as the failure it was.</summary>
public sealed record UpdateInstallResult(UpdateInstallOutcome Outcome, string? Reason)
{
    public static UpdateInstallResult Started() => new(UpdateInstallOutcome.Started, null);

    public static UpdateInstallResult Cancelled() => new(UpdateInstallOutcome.Cancelled, null);

    public static UpdateInstallResult Failed(string reason) => new(UpdateInstallOutcome.Failed, reason);
}

public enum UpdateInstallOutcome
{
    /// <summary>The installer has been started.</summary>
    Started,

    /// <summary>The update could not be downloaded, verified or started. The running version is untouched.</summary>
    Failed,

    /// <summary>The user cancelled the download or declined the elevation prompt. That is a choice, not a failure, and is reported as one.</summary>
    Cancelled
}
