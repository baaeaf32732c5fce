/*
 * Frees the add-on's DLLs from the processes that hold them, and resets Explorer's caches.
 * StopHosts asks a Restart Manager session which processes use the hosted files and ends only the
 * surrogate hosts among them, optionally with other Preferences instances from the same folder.
 * ResetThumbnailCache hands the process and file steps to ThumbnailCacheReset as delegates, and
 * that class fixes their order. One ExplorerRestart instance serves both the gentle close and the
 * reopen, so Restart acts on the session that Close opened.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DesignPreviewer.Preferences;

/// <summary>
/// Releases the shell extension's files from the processes that hold them and resets
/// Explorer's thumbnail cache
/// </summary>
internal static class ShellRestart
{
    /// <summary>
    /// Each name is resolved against the app directory, and names whose files don't exist are
    /// dropped before the query.
    /// </summary>
    private static readonly string[] HostedFiles =
        ["DesignPreviewer.Shell.comhost.dll", "DesignPreviewer.Shell.dll", "DesignPreviewer.Core.dll"];

    /// <summary>
    /// Compared case-insensitively with ProcessName, which has no extension; any other process
    /// holding the files, Explorer included, is left running.
    /// </summary>
    private static readonly string[] HostProcessNames = ["dllhost", "prevhost"];

    /// <summary>
    /// Wipe the per-user thumbnail cache once our hosts and Explorer are stopped, reopening
    /// Explorer after that on every path out of this method
    /// </summary>
    public static ThumbnailCacheReset.Outcome ResetThumbnailCache(string appDirectory)
    {
        // A single instance, so the session handle and open flag set by Close are still there when
        // BringExplorerBack runs.
        var explorerRestart = new ExplorerRestart();
        return ThumbnailCacheReset.Run(new ThumbnailCacheReset.Steps(
            StopOurHosts: () => StopHosts(appDirectory, includeOurWindows: false),
            StopExplorerGently: explorerRestart.Close,
            ExplorerStillRunning: ExplorerRunning,
            StopExplorerHard: EndExplorer,
            DeleteCacheAndCountLeft: DeleteCache,
            BringExplorerBack: explorerRestart.Restart));
    }

    public static int StopHosts(string appDirectory, bool includeOurWindows)
    {
        // ProcessesUsing returns an empty array on any failure, and in that case nothing is ended.
        var lockers = RestartManager.ProcessesUsing(
            HostedFiles.Select(file => Path.Combine(appDirectory, file)).Where(File.Exists).ToArray());
        var ended = 0;
        foreach (var pid in lockers)
        {
            // Null when the process exited between the Restart Manager query and this lookup.
            using var process = TryGet(pid);
            if (process == null || !HostProcessNames.Any(name =>
                    string.Equals(name, process.ProcessName, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Counts only processes confirmed gone within End's five-second wait.
            if (End(process)) ended++;
        }

        if (includeOurWindows)
        {
            var ours = Path.Combine(appDirectory, "DesignPreviewer.Preferences.exe");
            var self = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName("DesignPreviewer.Preferences"))
                using (process)
                {
                    // Skips the current process and any instance whose image path differs from
                    // this folder's exe; an unreadable path gives null and is skipped too.
                    if (process.Id == self || !SamePath(PathOf(process), ours)) continue;
                    if (End(process)) ended++;
                }
        }

        return ended;
    }

    private static bool EndExplorer()
    {
        foreach (var process in OwnExplorers())
            using (process)
                End(process);

        // Success is judged by rechecking for this session's explorers, not by End's return
        // values.
        return !ExplorerRunning();
    }

    private static bool ExplorerRunning()
    {
        // OwnExplorers hands back live Process objects; only the count is needed here, so they are
        // disposed at once.
        var explorers = OwnExplorers();
        foreach (var process in explorers) process.Dispose();
        return explorers.Length != 0;
    }

    /// <summary>Explorer's .db handles only close with the process that owns them</summary>
    private static int DeleteCache()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Explorer");
        if (!Directory.Exists(dir)) return 0;

        // Icon cache files that fail to delete are not counted and don't affect the result.
        foreach (var file in Directory.EnumerateFiles(dir, "iconcache_*.db"))
            try { File.Delete(file); } catch { }

        // Only locked or undeletable thumbcache files count, and Cleared is true only when this
        // ends at 0.
        var left = 0;
        foreach (var file in Directory.EnumerateFiles(dir, "thumbcache_*.db"))
            try { File.Delete(file); } catch { left++; }

        // Sent even when some files remain, telling the shell that associations changed so it
        // redraws icons.
        NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST,
            IntPtr.Zero, IntPtr.Zero);
        return left;
    }

    private static Process[] OwnExplorers()
    {
        // Only explorers in the caller's session qualify; a process whose SessionId can't be read
        // is excluded.
        var session = Process.GetCurrentProcess().SessionId;
        return Process.GetProcessesByName("explorer").Where(p =>
        {
            bool mine;
            try { mine = p.SessionId == session; }
            catch { mine = false; }
            // Rejected processes are disposed here, and the caller must dispose the ones returned.
            if (!mine) p.Dispose();
            return mine;
        }).ToArray();
    }

    /// <summary>
    /// Close Explorer through a Restart Manager session: RmShutdown on the explorer processes of
    /// this session, then wait up to five seconds for all of them to exit
    /// <para>Any failed step returns false, so the caller falls back to ending Explorer directly</para>
    /// </summary>
    private sealed class ExplorerRestart
    {
        /// <summary>
        /// Valid only while open is true.
        /// </summary>
        private uint session;
        private bool open;

        public bool Close()
        {
            var explorers = OwnExplorers();
            try
            {
                // With no explorer to close this returns false, and Run then records "already
                // closed".
                if (explorers.Length == 0) return false;
                if (RestartManager.RmStartSession(out session, 0, Guid.NewGuid().ToString("N")) != 0) return false;
                // Set as soon as the session exists, so Restart ends it even when registration or
                // shutdown fails later.
                open = true;
                // Process.StartTime can throw for an inaccessible process; the exception leaves
                // through the finally, and Run treats it as a failed gentle stop.
                var processes = explorers.Select(RestartManager.Identify).ToArray();
                if (RestartManager.RmRegisterResources(session, 0, null, (uint)processes.Length, processes, 0, null)
                    != 0) return false;
                if (RestartManager.RmShutdown(session, RestartManager.ForceShutdown, IntPtr.Zero) != 0) return false;
                // The same array is polled; Exited counts a process whose state can't be read as
                // exited.
                return WaitUntil(() => explorers.All(Exited), TimeSpan.FromSeconds(5));
            }
            finally
            {
                foreach (var process in explorers) process.Dispose();
            }
        }

        /// <summary>
        /// Leave Explorer running on every path out of the reset: when a session is open, ask
        /// Restart Manager to restart Explorer unless it has already come back, then end the
        /// session. If Explorer is still not running after five seconds, start it directly.
        /// </summary>
        public void Restart()
        {
            if (open)
            {
                // RmRestart runs only if Explorer hasn't already come back, so a second copy isn't
                // started.
                if (!ExplorerRunning())
                    try { RestartManager.RmRestart(session, 0, IntPtr.Zero); } catch { }
                try { RestartManager.RmEndSession(session); } catch { }
                open = false;
            }

            // Also covers the case where no session was opened, for example when Close found
            // nothing or threw.
            if (WaitUntil(ExplorerRunning, TimeSpan.FromSeconds(5))) return;
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Restart Manager reports its own error codes; none of them is shown to the user —
    /// the callers just fall back
    /// </summary>
    private static class RestartManager
    {
        public const uint ForceShutdown = 0x1;
        /// <summary>
        /// The result the first RmGetList call gives when its zero-length buffer is too small.
        /// </summary>
        private const int ErrorMoreData = 234;

        /// <summary>
        /// Field order and fixed string lengths must match the native structure, or the array
        /// returned by RmGetList is read misaligned.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            public UniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint SessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool Restartable;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct UniqueProcess
        {
            public int ProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME StartTime;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        public static extern int RmStartSession(out uint session, int flags, string key);

        [DllImport("rstrtmgr.dll")]
        public static extern int RmEndSession(uint session);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        public static extern int RmRegisterResources(uint session, uint fileCount, string[]? files,
            uint processCount, UniqueProcess[]? processes, uint serviceCount, string[]? services);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint session, out uint needed, ref uint count,
            [In, Out] ProcessInfo[]? processes, ref uint rebootReasons);

        [DllImport("rstrtmgr.dll")]
        public static extern int RmShutdown(uint session, uint flags, nint status);

        [DllImport("rstrtmgr.dll")]
        public static extern int RmRestart(uint session, int flags, nint status);

        public static UniqueProcess Identify(Process process)
        {
            // ToFileTime gives a 64-bit count; the casts keep the bit pattern. For example,
            // 0x01D9000012345678 splits into high 0x01D90000 and low 0x12345678.
            var ft = process.StartTime.ToFileTime();
            return new UniqueProcess
            {
                ProcessId = process.Id,
                StartTime = new System.Runtime.InteropServices.ComTypes.FILETIME
                {
                    dwLowDateTime = (int)(ft & 0xFFFFFFFF),
                    dwHighDateTime = (int)(ft >> 32)
                }
            };
        }

        public static int[] ProcessesUsing(string[] files)
        {
            // No files means nothing to query, so no session is opened.
            if (files.Length == 0) return Array.Empty<int>();
            const int sessionFlags = 0;
            if (RmStartSession(out var session, sessionFlags, Guid.NewGuid().ToString("N")) != 0)
                return Array.Empty<int>();
            try
            {
                if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0)
                    return Array.Empty<int>();
                uint needed = 0, reasons = 0;
                // The first call only sizes the buffer. A result of 0 means no process holds the
                // files (required is 0), and that, like any other code, returns an empty array.
                if (RmGetList(session, out var required, ref needed, null, ref reasons) != ErrorMoreData
                    || required == 0)
                    return Array.Empty<int>();
                var buffer = new ProcessInfo[required];
                needed = required;
                // If the lockers grow between the two calls, this call fails and the result is
                // empty. needed comes back as the actual count, hence the Take.
                if (RmGetList(session, out _, ref needed, buffer, ref reasons) != 0)
                    return Array.Empty<int>();
                return buffer.Take((int)needed).Select(p => p.Process.ProcessId).ToArray();
            }
            catch
            {
                return Array.Empty<int>();
            }
            finally
            {
                // Runs on every path, including the early returns and the catch.
                RmEndSession(session);
            }
        }
    }

    private static class NativeMethods
    {
        public const uint SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);
    }

    private static bool End(Process process)
    {
        try
        {
            process.Kill();
            // True only when the process is gone within five seconds; Kill throwing, for example
            // on access denied, yields false.
            return process.WaitForExit(5_000);
        }
        catch
        {
            return false;
        }
    }

    private static bool Exited(Process process)
    {
        try { return process.HasExited; }
        catch { return true; }
    }

    /// <summary>
    /// Polls every 100 ms, then checks once more after the limit, so a condition that turns true at
    /// the deadline still counts.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, TimeSpan limit)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < limit)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }

        return condition();
    }

    private static Process? TryGet(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch { return null; }
    }

    private static string? PathOf(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch { return null; }
    }

    /// <summary>
    /// A null path, from an unreadable module, never matches.
    /// </summary>
    private static bool SamePath(string? a, string b) =>
        a != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One fixed order, with every piece behind its own call:
/// our hosts off first, then ask Explorer to close and, when that fails and it is still running,
/// end it outright; then delete the cache. Reopening Explorer sits in a finally, so every exit
/// leaves it running.
/// </summary>
internal static class ThumbnailCacheReset
{
    public static Outcome Run(Steps steps)
    {
        var stoppedBy = "not stopped";
        // -1 means deletion never ran or threw, which makes Cleared false.
        var left = -1;
        try
        {
            Try(steps.StopOurHosts);
            // Example: the gentle close fails, Explorer still runs and ending it succeeds, giving
            // "ended directly". If ending it also fails, "not stopped" stays, but deletion is
            // still attempted.
            if (Ask(steps.StopExplorerGently, false)) stoppedBy = "Restart Manager";
            else if (!Ask(steps.ExplorerStillRunning, true)) stoppedBy = "already closed";
            else if (Ask(steps.StopExplorerHard, false)) stoppedBy = "ended directly";
            try { left = steps.DeleteCacheAndCountLeft(); }
            catch { left = -1; }
        }
        finally
        {
            // Runs even when a step throws past the inner catches, so Explorer is reopened on
            // every exit.
            Try(steps.BringExplorerBack);
        }

        // Example: two thumbcache files still locked give Cleared false and FilesLeft 2.
        return new Outcome(Cleared: left == 0, FilesLeft: left, ExplorerStoppedBy: stoppedBy);
    }

    private static void Try(Action step)
    {
        try { step(); }
        catch { }
    }

    /// <summary>
    /// A step that throws yields the given fallback: a failed stop counts as "not stopped",
    /// a failed check counts as "still running"
    /// </summary>
    private static bool Ask(Func<bool> step, bool fallback)
    {
        try { return step(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Run calls these delegates in a fixed order and catches what each one throws.
    /// </summary>
    public sealed record Steps(
        Action StopOurHosts,
        Func<bool> StopExplorerGently,
        Func<bool> ExplorerStillRunning,
        Func<bool> StopExplorerHard,
        Func<int> DeleteCacheAndCountLeft,
        Action BringExplorerBack);

    public sealed record Outcome(bool Cleared, int FilesLeft, string ExplorerStoppedBy);
}
