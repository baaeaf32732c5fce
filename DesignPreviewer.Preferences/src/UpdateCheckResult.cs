namespace DesignPreviewer.Preferences;

/// <summary>The answer to "is there a newer build", kept apart from the description of that build so a caller that only needs the answer does not have to open a manifest,
/// and so a reading that could not be made is never reported as an answer.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>A strictly newer build is published.</summary>
    UpdateAvailable,

    /// <summary>Nothing newer is published than the build that is running.</summary>
    UpToDate,

    /// <summary>No answer could be reached. This is evidence about the network rather than about the product and does not schedule the next question.</summary>
    Failed
}

/// <summary>What the product site reports about the latest build, and whether that build can be installed from within the product. Kept apart from the dialog because an
/// unattended background check makes the same decision the button press does, and the two must never disagree about when a notice is warranted.</summary>
public sealed record AvailableUpdate(string Version, string ProductPageUrl, string? InstallerUrl, long SizeBytes, string? Sha256)
{
    /// <summary>Whether this build can replace itself in the product rather than being handed to the browser.</summary>
    public bool CanInstallInApp => InstallerUrl is not null && SizeBytes > 0 && !string.IsNullOrWhiteSpace(Sha256);

    /// <summary>Where to send the user when <see cref="CanInstallInApp"/> is false.</summary>
    public string DownloadUrl => ProductPageUrl;
}
