/*
 * Picks an installer or uninstaller executable in a per-machine program folder and runs it
 * silently, waiting for it to finish. Each step is logged as a line in a per-user log file. Main
 * chooses the executable from the first argument and passes the shared log path to Log. Every exit
 * returns 0, including a missing executable and any exception.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MyGPMPtool.ActiveSetup;

internal static class Program
{
    const string Company = "RenlaNo";
    const string AppName = "MyGPMPtool";

    static int Main(string[] args)
    {
        try
        {
            string programRoot =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                    Company,
                    AppName);

            string logRoot =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    Company,
                    AppName);

            // Created before the first Log call, since appending fails when the folder does not
            // exist.
            Directory.CreateDirectory(logRoot);

            string logFile =
                Path.Combine(logRoot, "ActiveSetup.log");

            Log(logFile, "Active Setup started");

            // Only the first argument is checked, case-insensitively; no arguments or any other
            // value selects the installer.
            bool uninstall =
                args.Length > 0 &&
                args[0].Equals(
                    "/uninstall",
                    StringComparison.OrdinalIgnoreCase);

            string executable =
                uninstall
                    ? Path.Combine(programRoot, "MyGPMPtool.Uninstaller.exe")
                    : Path.Combine(programRoot, "MyGPMPtool.Installer.exe");

            if (!File.Exists(executable))
            {
                Log(logFile, $"Executable not found: {executable}");
                return 0;
            }

            Log(
                logFile,
                $"Launching {(uninstall ? "Uninstaller" : "Installer")}");

            ProcessStartInfo psi =
                new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "/silent",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

            // When Start returns no process, the wait is skipped; otherwise this blocks until the
            // child exits.
            Process.Start(psi)?.WaitForExit();

            Log(logFile, "Process launched successfully");

            return 0;
        }
        catch (Exception ex)
        {
            // The log path is rebuilt here because logFile exists only inside the try block. The
            // empty catch stops a failed write from escaping, so the result is still 0.
            try
            {
                File.AppendAllText(
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        Company,
                        AppName,
                        "ActiveSetup.log"),
                    $"ERROR: {ex}\n");
            }
            catch
            {
            }

            return 0;
        }
    }

    /// <summary>
    /// Each call appends one line prefixed with the local time, and creates the file on the first
    /// write.
    /// </summary>
    static void Log(string logFile, string message)
    {
        File.AppendAllText(
            logFile,
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
    }
}
