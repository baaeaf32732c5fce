/*
 * Turns an update that can be installed in the product into a running installer.
 * DownloadAndRunAsync refuses anything CanInstallInApp rejects and lets DownloadVerifiedAsync
 * produce a verified file in a temporary folder. That step clears stale files, reuses a copy that
 * already matches, and otherwise streams to a ".part" file under a stall timer and a size cap.
 * MatchesAsync checks length and SHA-256 before the file takes its final name, and only then is
 * the installer started through the shell. Every outcome, including exceptions, is returned as an
 * UpdateInstallResult instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// <summary>Fetches the installer the site has checked, carries it to a file, proves it is unchanged, and only then runs it silently. Keeping every one of those steps in
/// one place means there is never a build that can be installed without first proving it is the one that was published.</summary>
public static class UpdateInstaller
{
    /// <summary><c>/SILENT</c> rather than <c>/VERYSILENT</c>, so the installer's progress stays visible, and <c>/NORESTART</c> so the machine is not rebooted
    /// once the files are in place.</summary>
    private const string InstallerArguments = "/SILENT /NORESTART";

    /// <summary>All downloads land in one folder, where discovering leftovers is a single call.</summary>
    private static string DownloadFolder => Path.Combine(Path.GetTempPath(), "DesignPreviewer-Update");

    /// <remarks>No overall <c>Timeout</c>, because the file is large and a fixed deadline on a whole download would cut off a legitimate slow connection that was
    /// genuinely making progress. Instead the download is given up only when no bytes arrive for this long.</remarks>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The client has no overall timeout. The only limits on a transfer are the caller's token and
    /// the stall token built in DownloadVerifiedAsync.
    /// </summary>
    private static readonly HttpClient Http = SiteHttp.Create(System.Threading.Timeout.InfiniteTimeSpan);

    /// <summary>Downloads the installer, proves it is the one that was published, and starts it elevated. A download that is interrupted or does not match its checksum
    /// is deleted rather than left on disk: a half-written installer must never be the file the next attempt reaches for.</summary>
    public static async Task<UpdateInstallResult> DownloadAndRunAsync(AvailableUpdate update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // This gate is what makes the null-forgiving reads of InstallerUrl below hold.
        // CanInstallInApp is true only with an address, a positive size and a checksum.
        if (!update.CanInstallInApp)
        {
            return UpdateInstallResult.Failed("this release cannot be installed automatically");
        }

        string installer;

        try
        {
            // Any exception from downloading or verifying ends up as Failed with its message,
            // including the TimeoutException raised for a stall. Only a cancellation that reaches
            // here as OperationCanceledException becomes Cancelled.
            installer = await DownloadVerifiedAsync(update, progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return UpdateInstallResult.Cancelled();
        }
        catch (Exception exception)
        {
            return UpdateInstallResult.Failed(exception.Message);
        }

        try
        {
            // UseShellExecute is what makes requireAdministrator take effect: without it the installer could not be granted the elevation it asks for, and the copy would
            // simply fail to start rather than prompt, which would look like the product silently refusing.
            Process.Start(new ProcessStartInfo(installer)
            {
                Arguments         = InstallerArguments,
                UseShellExecute   = true
            });

            // Started means the process was launched, not that installation finished. Nothing here
            // waits for the installer.
            return UpdateInstallResult.Started();
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // 1223 is the answer for "they clicked No on the elevation prompt", which is a choice rather than a failure.
            return UpdateInstallResult.Cancelled();
        }
        catch (Exception exception)
        {
            return UpdateInstallResult.Failed(exception.Message);
        }
    }

    /// <summary>Reuses an installer already proven to carry the published checksum, streams a new one to a partial file, and refuses a download larger than the
    /// published file.</summary>
    private static async Task<string> DownloadVerifiedAsync(
        AvailableUpdate update,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Created first so that ClearPreviousDownloads always finds a folder to list, even on the
        // first run.
        Directory.CreateDirectory(DownloadFolder);
        // Runs before the reuse check and keeps only the file named like this release's installer.
        // An older release's installer, or a ".part" from an interrupted transfer, is removed,
        // while a finished copy of this release survives to be reused.
        ClearPreviousDownloads(update);

        // LocalPath undoes the escaping added by UpdateChecker, so an address ending in
        // "App%20Setup.exe" is saved as "App Setup.exe".
        string fileName = Path.GetFileName(new Uri(update.InstallerUrl!).LocalPath);
        string target = Path.Combine(DownloadFolder, fileName);

        // Once an installer with the published checksum and size is on disk the transfer is over, however many times the action is re-run. Verification has to come
        // first, because a file with the right name but the wrong contents must never be run.
        if (File.Exists(target) && await MatchesAsync(target, update, cancellationToken))
        {
            // Reporting 1 lets a progress display finish even though nothing was downloaded.
            progress?.Report(1);

            return target;
        }

        // Bytes are written under the ".part" name and moved to the real name only after the
        // checksum passes. So the target name only ever holds a verified file.
        string partial = target + ".part";
        string location = update.InstallerUrl!;
        // Uses '&' if the address already has a query and '?' otherwise. For example, "Setup.exe"
        // becomes "Setup.exe?cb=" followed by the current Unix seconds.
        char separator = location.Contains('?') ? '&' : '?';
        string url = $"{location}{separator}cb={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

        using CancellationTokenSource stalled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when the caller cancels or when StallTimeout passes. Its first
        // use is to limit the wait for the response headers.
        stalled.CancelAfter(StallTimeout);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
            // through the loop below instead of being buffered in memory.
            using (HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stalled.Token))
            {
                // A non-success status throws here, and DownloadAndRunAsync reports it as Failed.
                response.EnsureSuccessStatusCode();

                // Falls back to the published size when the server sends no Content-Length. This
                // figure only drives progress and is never used to accept the file.
                long total = response.Content.Headers.ContentLength ?? update.SizeBytes;

                await using Stream source     = await response.Content.ReadAsStreamAsync(stalled.Token);
                // FileMode.Create truncates an existing ".part", so a retry never appends to an
                // older partial copy. FileShare.None keeps other openers out while it is being
                // written.
                await using FileStream sink   = new(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 17, true);

                // 1 << 17 is 131072 bytes, the same size as the file stream's buffer.
                byte[] buffer   = new byte[1 << 17];
                long   written  = 0;
                int    read;

                while ((read = await source.ReadAsync(buffer, stalled.Token)) > 0)
                {
                    // Reset the stall clock each time real bytes arrive, so a slow but still moving download is not
                    // given up on; only a connection that has gone quiet for a full minute is.
                    stalled.CancelAfter(StallTimeout);

                    // Writes take only the caller's token, so the stall timer can interrupt a read
                    // but not a write already under way.
                    await sink.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

                    written += read;

                    // For example, with SizeBytes of 50000000 the transfer is abandoned as soon as
                    // the running total goes past that figure. A file that is too short is caught
                    // afterwards by the length check in MatchesAsync.
                    if (written > update.SizeBytes)
                    {
                        // More data than the manifest promised means the server is not serving the file it checked, and there is no point hashing the rest.
                        throw new InvalidOperationException("the download did not match the published size");
                    }

                    // Progress is reported as a fraction of total. When total is 0 nothing is
                    // reported.
                    if (total > 0)
                    {
                        progress?.Report(written / (double)total);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our own stall clock fired, not the user's cancel: name it plainly instead of reporting a cancellation that did not happen.
            TryDelete(partial);

            // Raised as a TimeoutException so that DownloadAndRunAsync reports it as Failed with
            // this text. A cancellation by the caller passes the filter untouched, and its ".part"
            // is removed by the next ClearPreviousDownloads.
            throw new TimeoutException("the download stopped arriving. Check the internet connection and try again");
        }

        // The bytes on disk are checked after they have all arrived.
        if (!await MatchesAsync(partial, update, cancellationToken))
        {
            // Deleted so that the next attempt downloads the file again instead of trusting this
            // one.
            TryDelete(partial);

            throw new InvalidOperationException("the download did not match the published checksum, so it was discarded");
        }

        // overwrite replaces a target that existed but failed the earlier MatchesAsync check.
        File.Move(partial, target, overwrite: true);

        progress?.Report(1);

        return target;
    }

    /// <summary>True only when the file is the published build byte for byte: same length and the same SHA-256. Both are checked because a longer or shorter file is
    /// rejected without reading it at all.</summary>
    private static async Task<bool> MatchesAsync(string path, AvailableUpdate update, CancellationToken cancellationToken)
    {
        try
        {
            // FileShare.Read lets other readers open the file while it is being hashed.
            await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, true);

            // For example, a file one byte short of SizeBytes is rejected here without any
            // hashing.
            if (stream.Length != update.SizeBytes)
            {
                return false;
            }

            // The stream has just been opened at position 0, so the digest covers the whole file.
            byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken);

            // ToHexString yields upper-case digits, so the comparison ignores case to match the
            // lower-case checksum. A null checksum never compares equal.
            return Convert.ToHexString(digest).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancellation is reported as Cancelled instead of being read as
            // "not verified", which would force a fresh download.
            throw;
        }
        catch
        {
            // Unreadable, locked, or absent all mean the same thing: it is not a verified installer, so it is not offered.
            return false;
        }
    }

    /// <summary>Removes everything except the installer about to be offered, so a failed run does not leave its copy behind beyond the next download.</summary>
    private static void ClearPreviousDownloads(AvailableUpdate keep)
    {
        // The name is derived the same way as in DownloadVerifiedAsync, so the file kept here is
        // exactly the target name.
        string current = Path.GetFileName(new Uri(keep.InstallerUrl!).LocalPath);

        try
        {
            // Cleanup is best effort. A failure to list or delete is swallowed and never stops the
            // download.
            foreach (string path in Directory.EnumerateFiles(DownloadFolder))
            {
                if (!Path.GetFileName(path).Equals(current, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(path);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every error is swallowed, so a locked or missing file leaves the caller's flow unchanged.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
