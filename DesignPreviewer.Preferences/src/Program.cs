/*
 * Picks one mode from the command-line flags in a fixed order, so the first match wins. The
 * update-check and update-task modes run first, then the installer's host-stopping and cache-reset
 * modes, and with no known flag the WPF settings app runs. Each mode returns an exit code where 0
 * means success.
 */
using System.IO;

namespace DesignPreviewer.Preferences;

internal static class Program
{
    public const string StopShellHostsArg = "--stop-shell-hosts";
    public const string ResetThumbnailCacheArg = "--reset-thumbnail-cache";

    [STAThread]
    public static int Main(string[] args)
    {
        // Headless modes run the update-task jobs and never show UI.
        if (args.Contains(UpdateCheckRunner.Arg)) return UpdateCheckRunner.Run();
        if (args.Contains("--register-update-task"))
            return UpdateTask.Register() ? 0 : 1;
        if (args.Contains("--unregister-update-task"))
        {
            UpdateTask.Unregister();
            return 0;
        }

        if (ArgValue(args, StopShellHostsArg, out var folder))
        {
            // Installer hook: release the file locks held by the shell hosts and our other windows
            ShellRestart.StopHosts(folder ?? AppContext.BaseDirectory, true);
            return 0;
        }

        if (ArgValue(args, ResetThumbnailCacheArg, out var cacheFolder))
        {
            // Reset the Explorer thumbnail cache
            var outcome = ShellRestart.ResetThumbnailCache(cacheFolder ?? AppContext.BaseDirectory);
            // Exit code 1 means at least one thumbcache file survived or the deletion step threw.
            return outcome.Cleared ? 0 : 1;
        }

        return new App().Run();
    }

    /// <summary>
    /// Returns true whenever the flag is present. If the next argument is missing, is another flag
    /// or is not an existing directory, folder stays null and the caller falls back to the app's
    /// own directory.
    /// </summary>
    private static bool ArgValue(string[] args, string name, out string? folder)
    {
        folder = null;
        var i = Array.IndexOf(args, name);
        if (i < 0) return false;
        if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
        {
            var value = args[i + 1].Trim().Trim('"');
            if (Directory.Exists(value)) folder = value;
        }

        return true;
    }
}
