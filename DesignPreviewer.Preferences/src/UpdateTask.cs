/*
 * Registers and removes the daily task that starts this program with the update-check switch.
 * Both go through schtasks.exe for the signed-in user, wait for it to finish and read its exit
 * code; the task is named per user, so two users on one machine each keep their own.
 */
using System.Diagnostics;

namespace DesignPreviewer.Preferences;

/// <summary>
/// The Task Scheduler entry that runs the unattended daily update check.
/// </summary>
internal static class UpdateTask
{
    private static string TaskName => $"Design Previewer Update Check ({Environment.UserName})";

    /// <summary>
    /// Schedules <c>"this exe" --update-check</c> daily, replacing an earlier entry of the same
    /// name. True when schtasks reports the task created.
    /// </summary>
    public static bool Register()
    {
        if (Environment.ProcessPath is not { } me) return false;
        return SchTasks("/Create", "/F", "/SC", "DAILY", "/TN", TaskName, "/TR", $"\"{me}\" {UpdateCheckRunner.Arg}") == 0;
    }

    /// <summary>Removes the task; a task that is not there is not an error.</summary>
    public static void Unregister() => SchTasks("/Delete", "/F", "/TN", TaskName);

    /// <summary>
    /// The exit code of schtasks, or -1 when it could not be started.
    /// </summary>
    private static int SchTasks(params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }
}
