/*
 * Replaces the installed MeldaRel.exe with a newer build and relaunches it, taking a download URL,
 * a version label and an optional SHA-256 hex digest as arguments. Main runs fixed steps in order:
 * check the arguments and the existing executable, wait until nothing holds that executable open,
 * download beside it, compare hashes if a digest was given, swap files through a backup, then
 * start the new executable. All paths come from the updater's own base directory, and each step
 * appends timestamped lines to a log there. Exit codes report the outcome: 0 success, 1 too few
 * arguments, 2 no existing executable, 3 checksum mismatch, 99 any exception inside Main's try
 * block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MeldaRel.Updater;

internal class Program
{
    // Stable paths for the installed application (updater lives in install dir)
    private static readonly string InstallDir = AppContext.BaseDirectory;
    private static readonly string TargetExe = Path.Combine(InstallDir, "MeldaRel.exe");
    /// <summary>
    /// Because this sits in the install directory, the later move into TargetExe stays on one
    /// volume.
    /// </summary>
    private static readonly string TempExe = Path.Combine(InstallDir, "MeldaRel.new.exe");
    /// <summary>
    /// Holds the old executable only during the swap; SafeReplace deletes it once the new file is
    /// in place.
    /// </summary>
    private static readonly string BackupExe = Path.Combine(InstallDir, "MeldaRel.bak.exe");
    private static readonly string LogPath = Path.Combine(InstallDir, "Updater.log");

    static async Task<int> Main(string[] args)
    {
        // Runs before the try block, so the header is written even when arguments are missing; Log
        // catches its own file errors.
        LogHeader(args);

        try
        {
            // ---------------------------------------------------------
            // 1. Validate Inputs
            // ---------------------------------------------------------
            if (args.Length < 2)
            {
                Log("ERROR: Expected arguments: <exeUrl> <version> [checksum]");
                return 1;
            }

            string exeUrl = args[0];
            string targetVersion = args[1];
            // The digest is optional; an empty or whitespace value is treated the same as none by
            // the check in step 4.
            string? checksum = args.Length >= 3 ? args[2] : null;

            Log($"Target version : {targetVersion}");
            Log($"Download URL   : {exeUrl}");
            Log($"Install dir    : {InstallDir}");

            // Ensure the existing application exists
            if (!File.Exists(TargetExe))
            {
                Log($"ERROR: Existing MeldaRel.exe not found at {TargetExe}");
                return 2;
            }

            // ---------------------------------------------------------
            // 2. Wait for the main application to exit
            // ---------------------------------------------------------
            Log("Waiting for main application to exit...");
            // A timeout throws TimeoutException, which the outer catch turns into exit code 99
            // before anything is downloaded.
            await WaitForFileUnlock(TargetExe, TimeSpan.FromSeconds(10));

            // ---------------------------------------------------------
            // 3. Download new executable
            // ---------------------------------------------------------
            Log("Downloading new executable...");
            // Any HTTP failure or timeout ends the run with 99; the file is written only after the
            // whole body has been read.
            await DownloadFileAsync(exeUrl, TempExe);

            LogFileInfo("Downloaded EXE", TempExe);

            // ---------------------------------------------------------
            // 4. Optional SHA256 Validation
            // ---------------------------------------------------------
            if (!string.IsNullOrWhiteSpace(checksum))
            {
                Log("Validating checksum...");
                string actual = ComputeSha256(TempExe);

                // ComputeSha256 returns lowercase hex, so the ignore-case comparison accepts a
                // digest given in either case, e.g. "AB12…" matches "ab12…".
                if (!actual.Equals(checksum, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"ERROR: Checksum mismatch! Expected={checksum}, Actual={actual}");

                    // The rejected download is removed before reporting failure; the existing
                    // executable has not been touched at this point.
                    File.Delete(TempExe);
                    return 3;
                }

                Log("Checksum validation passed.");
            }

            // ---------------------------------------------------------
            // 5. Safe File Replacement
            // ---------------------------------------------------------
            Log("Replacing executable (atomic swap)...");

            SafeReplace();

            // ---------------------------------------------------------
            // 6. Restart Application
            // ---------------------------------------------------------
            Log("Restarting application...");

            // Started through the shell as a separate process; the updater does not wait for it,
            // so exit code 0 reflects only the swap and launch call.
            Process.Start(new ProcessStartInfo
            {
                FileName = TargetExe,
                WorkingDirectory = InstallDir,
                UseShellExecute = true
            });

            Log($"SUCCESS! Updated to version {targetVersion}");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"FATAL ERROR: {ex}");
            return 99;
        }
        finally
        {
            LogFooter();
        }
    }

    // =========================================================
    // Download
    // =========================================================

    static async Task DownloadFileAsync(string url, string destination)
    {
        // GetByteArrayAsync buffers the whole response in memory before the single write, and the
        // two-minute timeout covers the full transfer.
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        var bytes = await client.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(destination, bytes);
    }

    // =========================================================
    // Safe Replace
    // =========================================================

    static void SafeReplace()
    {
        // Clear any leftover backup
        if (File.Exists(BackupExe))
            File.Delete(BackupExe);

        // Move current EXE to backup
        File.Move(TargetExe, BackupExe, true);

        // Move new EXE into place, putting the original back if that fails
        try
        {
            File.Move(TempExe, TargetExe, true);
        }
        catch
        {
            // Restores the original before rethrowing, so a failed move leaves the old executable
            // in place and Main returns 99.
            File.Move(BackupExe, TargetExe, true);
            throw;
        }

        // Remove the backup
        File.Delete(BackupExe);
    }

    // =========================================================
    // Wait for File Lock
    // =========================================================

    static async Task WaitForFileUnlock(string path, TimeSpan timeout)
    {
        var stopwatch = Stopwatch.StartNew();

        while (true)
        {
            try
            {
                // Opening read/write with FileShare.None succeeds only when no other process holds
                // the file open, which is taken as the application having exited; the using closes
                // the stream immediately.
                using var _ = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);

                break;
            }
            catch (IOException)
            {
                // Elapsed is checked only after a failed open, so a 10-second timeout with 500 ms
                // delays allows about 20 attempts; exceptions other than IOException, such as
                // access denied, propagate at once.
                if (stopwatch.Elapsed > timeout)
                    throw new TimeoutException("Timed out waiting for MeldaRel.exe to exit.");

                await Task.Delay(500);
            }
        }
    }

    // =========================================================
    // SHA256
    // =========================================================

    static string ComputeSha256(string file)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(file);

        var hash = sha.ComputeHash(stream);

        // Convert.ToHexString yields uppercase; lowering gives the 64-character form written to
        // the log beside the expected value.
        return Convert.ToHexString(hash)
            .ToLowerInvariant();
    }

    // =========================================================
    // Logging Helpers
    // =========================================================

    static void LogFileInfo(string label, string path)
    {
        var info = new FileInfo(path);

        Log($"{label}:");
        Log($"  Path         : {path}");
        // Integer division truncates, so a 1,500-byte file logs as 1 KB and anything under 1,024
        // bytes as 0 KB.
        Log($"  Size         : {info.Length / 1024} KB");
        Log($"  Modified     : {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
    }

    static void LogHeader(string[] args)
    {
        Log("══════════════════════════════════════════════════════════════");
        Log(" MELDAREL UPDATER STARTED");
        Log($" Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        Log($" OS     : {Environment.OSVersion}");
        Log($" User   : {Environment.UserName}");
        Log($" Args   : {string.Join(" | ", args)}");

        try
        {
            // Location can be empty for single-file published apps, hence the check before reading
            // the version resource.
            var asmPath = typeof(Program).Assembly.Location;
            if (!string.IsNullOrEmpty(asmPath) && File.Exists(asmPath))
            {
                var v = FileVersionInfo.GetVersionInfo(asmPath);
                Log($" Updater version : {v.FileVersion ?? "unknown"}");
            }
        }
        catch
        {
            // Never let logging crash updater
        }
    }

    static void LogFooter()
    {
        Log(" UPDATER FINISHED");
        Log("══════════════════════════════════════════════════════════════");
    }

    static void Log(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            // Each call opens, appends and closes the file, so entries already written survive a
            // crash; nothing here truncates the log, so it grows across runs.
            File.AppendAllText(LogPath, line);
        }
        catch
        {
            // Logging must never crash updater
        }
    }
}
