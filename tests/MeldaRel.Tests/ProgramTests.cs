/*
 * Runs the built console programs (updater, Active Setup launcher, installer and uninstaller) as
 * separate `dotnet` processes and checks their exit codes, the files and logs they leave, and
 * their registry changes. Each test builds its inputs under DataHome, and Run passes HOME as
 * DataHome plus a PATH whose first folder holds a recording xdg-open script. Updater tests fetch
 * their download from ServeOnce, a one-request HTTP listener on a free loopback port, and pass a
 * SHA-256 hex checksum computed from the same bytes. WriteScript makes the shell scripts that take
 * the place of executables and record how they were called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace MeldaRel.Tests
{
    // The console programs, run as processes from their own folders, the way Windows runs them.
    public class ProgramTests : DataHomeTest
    {
        /// <summary>
        /// HKCU path of the per-user startup list; the uninstaller test puts two values here to
        /// show that only its own is removed.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Exactly the set the installer must extract and the uninstaller must delete; it also
        /// seeds the uninstaller's folder.
        /// </summary>
        private static readonly string[] InstalledFiles = { "MeldaRel.exe", "MeldaRel.Updater.exe", "MyGPMPtool.Uninstaller.exe", "appsettings.json" };

        /// <summary>
        /// Local application data, which .NET on Linux resolves from XDG_DATA_HOME, so the
        /// programs' install folder lands under DataHome.
        /// </summary>
        private string InstallDir => Path.Combine(DataHome, "RenlaNo", "MyGPMPtool");
        private string ActiveSetupLog => Path.Combine(InstallDir, "ActiveSetup.log");

        /// <summary>
        /// The checksum is the uppercase hex SHA-256 of exactly the bytes ServeOnce will send, so
        /// the download must verify.
        /// </summary>
        [Fact]
        public void Updater_DownloadsChecksAndSwapsInTheNewExe_ThenStartsIt()
        {
            var installDir = InstallUpdater();
            var newExe = Encoding.UTF8.GetBytes("MeldaRel 2.0");
            var checksum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(newExe));

            // Updater arguments are, in order, the download URL, the target version and the
            // expected checksum; 0 is success.
            Assert.Equal(0, Run(Path.Combine(installDir, "MeldaRel.Updater.dll"), installDir, ServeOnce(newExe), "2.0.0.0", checksum));

            // The downloaded bytes now sit under the old name, and neither the staging file nor
            // the backup is left behind.
            Assert.Equal(newExe, File.ReadAllBytes(Path.Combine(installDir, "MeldaRel.exe")));
            Assert.False(File.Exists(Path.Combine(installDir, "MeldaRel.new.exe")));
            Assert.False(File.Exists(Path.Combine(installDir, "MeldaRel.bak.exe")));
            var opened = Path.Combine(DataHome, "bin", "opened");
            // Launching the new exe makes .NET call the fake xdg-open, which appends the path to
            // bin/opened; SpinUntil polls for up to ten seconds because the launch can finish
            // after the updater exits.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(opened), TimeSpan.FromSeconds(10)));
            Assert.Equal(Path.Combine(installDir, "MeldaRel.exe"), File.ReadAllText(opened).Trim());
            Assert.Contains("SUCCESS! Updated to version 2.0.0.0", File.ReadAllText(Path.Combine(installDir, "Updater.log")));
        }

        [Fact]
        public void Updater_RefusesABadChecksum_TooFewArguments_AndAMissingApp()
        {
            var installDir = InstallUpdater();
            var updater = Path.Combine(installDir, "MeldaRel.Updater.dll");
            var appExe = Path.Combine(installDir, "MeldaRel.exe");

            // Sixty-four zeros do not match the hash of "tampered", so the updater exits 3, leaves
            // the 1.0 exe unchanged and removes its staging file.
            Assert.Equal(3, Run(updater, installDir, ServeOnce(Encoding.UTF8.GetBytes("tampered")), "2.0.0.0", new string('0', 64)));
            Assert.Equal("MeldaRel 1.0", File.ReadAllText(appExe));
            Assert.False(File.Exists(Path.Combine(installDir, "MeldaRel.new.exe")));

            // With only the URL and no version, the updater exits 1; nothing listens on this URL
            // in the test.
            Assert.Equal(1, Run(updater, installDir, "http://127.0.0.1:9/MeldaRel.exe"));

            File.Delete(appExe);
            // With both arguments but no MeldaRel.exe present, the exit code is 2.
            Assert.Equal(2, Run(updater, installDir, "http://127.0.0.1:9/MeldaRel.exe", "2.0.0.0"));
        }

        /// <summary>
        /// With no argument the launcher runs the installer, with /uninstall the uninstaller;
        /// either way it passes /silent.
        /// </summary>
        [Theory]
        [InlineData(null, "MyGPMPtool.Installer.exe", "Launching Installer")]
        [InlineData("/uninstall", "MyGPMPtool.Uninstaller.exe", "Launching Uninstaller")]
        public void ActiveSetup_StartsTheInstallerOrUninstaller_Silently(string? argument, string executable, string logged)
        {
            var workDir = Directory.CreateDirectory(Path.Combine(DataHome, "work")).FullName;
            // The launcher looks for the executable under RenlaNo/MyGPMPtool beneath its working
            // directory, whereas its log goes to the install folder under DataHome.
            var programRoot = Directory.CreateDirectory(Path.Combine(workDir, "RenlaNo", "MyGPMPtool")).FullName;
            // $0 is the script's own path, so its arguments land in a file named after the
            // executable plus .args.
            WriteScript(Path.Combine(programRoot, executable), "echo \"$@\" > \"$0.args\"");

            Assert.Equal(0, Run(Path.Combine(AppContext.BaseDirectory, "MyGPMPtool.ActiveSetup.dll"), workDir,
                argument == null ? Array.Empty<string>() : new[] { argument }));

            // Trimmed because echo adds a newline.
            Assert.Equal("/silent", File.ReadAllText(Path.Combine(programRoot, executable + ".args")).Trim());
            Assert.Contains(logged, File.ReadAllText(ActiveSetupLog));
        }

        [Fact]
        public void ActiveSetup_LogsAMissingExecutable_AndExitsZero()
        {
            // DataHome has no RenlaNo folder, so no executable is found, yet the launcher still
            // exits 0 and only logs it.
            Assert.Equal(0, Run(Path.Combine(AppContext.BaseDirectory, "MyGPMPtool.ActiveSetup.dll"), DataHome));
            Assert.Contains("Executable not found", File.ReadAllText(ActiveSetupLog));
        }

        [Fact]
        public void Installer_ExtractsItsFourPayloadFiles_IntoTheInstallFolder()
        {
            // Here the installer stops after extracting, at the shortcut step, which needs Windows Script Host.
            Run(Path.Combine(AppContext.BaseDirectory, "MyGPMPtool.Installer.dll"), DataHome);

            // Both lists are sorted so GetFiles order doesn't matter, and the folder must hold
            // these four files and nothing else.
            Assert.Equal(InstalledFiles.Order(), Directory.GetFiles(InstallDir).Select(Path.GetFileName).Order());
            // Each extracted exe must begin with the "MZ" signature of a Windows executable.
            Assert.All(InstalledFiles.Where(file => file.EndsWith(".exe")),
                file => Assert.Equal("MZ"u8.ToArray(), File.ReadAllBytes(Path.Combine(InstallDir, file))[..2]));
            Assert.Contains("ProgrammeName", File.ReadAllText(Path.Combine(InstallDir, "appsettings.json")));
        }

        [Fact]
        public void Uninstaller_RemovesTheRunEntry_TheAppKey_TheShortcut_AndTheInstalledFiles()
        {
            Directory.CreateDirectory(InstallDir);
            foreach (var file in InstalledFiles) File.WriteAllText(Path.Combine(InstallDir, file), file);
            // HOME is DataHome, so the uninstaller looks for the desktop shortcut under
            // DataHome/Desktop.
            var shortcut = Path.Combine(Directory.CreateDirectory(Path.Combine(DataHome, "Desktop")).FullName, "MyGPMPtool.lnk");
            File.WriteAllText(shortcut, "");
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("MyGPMPtool", Path.Combine(InstallDir, "MeldaRel.exe"));
                run.SetValue("OtherApp", "other.exe");
            }
            using (var app = Registry.CurrentUser.CreateSubKey(@"Software\RenlaNo\MyGPMPtool"))
            {
                app.SetValue("Installed", 1, RegistryValueKind.DWord);
                app.SetValue("InstallDir", InstallDir);
            }

            // /silent is expected to run the uninstaller without prompts, ending with exit code 0.
            Assert.Equal(0, Run(Path.Combine(AppContext.BaseDirectory, "MyGPMPtool.Uninstaller.dll"), DataHome, "/silent"));

            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal((null, "other.exe"), (run!.GetValue("MyGPMPtool"), run.GetValue("OtherApp")));
            // The whole app key is gone, not just its values.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\RenlaNo\MyGPMPtool"));
            Assert.False(File.Exists(shortcut));
            // GetFiles would throw on a missing folder, so this also shows the folder itself stays
            // while its files go.
            Assert.Empty(Directory.GetFiles(InstallDir));
        }

        // A temporary install folder holding the built updater and an old MeldaRel.exe.
        private string InstallUpdater()
        {
            var installDir = Directory.CreateDirectory(Path.Combine(DataHome, "install")).FullName;
            // Besides the dll, `dotnet` needs the runtimeconfig and deps files to start it.
            foreach (var file in new[] { "MeldaRel.Updater.dll", "MeldaRel.Updater.runtimeconfig.json", "MeldaRel.Updater.deps.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(installDir, file));
            // Marker contents that the bad-checksum test checks are still there afterwards.
            File.WriteAllText(Path.Combine(installDir, "MeldaRel.exe"), "MeldaRel 1.0");
            return installDir;
        }

        // Runs `dotnet <dll> <args>` in workingDir, with this test's data folder and, first on PATH, an xdg-open that
        // records what it was asked to open: on Linux .NET hands a non-executable file to xdg-open, as Windows' shell opens it.
        private int Run(string dll, string workingDir, params string[] args)
        {
            var bin = Directory.CreateDirectory(Path.Combine(DataHome, "bin")).FullName;
            // Appends rather than overwrites, so repeated opens all stay recorded in bin/opened.
            WriteScript(Path.Combine(bin, "xdg-open"), "echo \"$1\" >> \"$(dirname \"$0\")/opened\"");
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDir };
            start.ArgumentList.Add(dll);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = DataHome;
            // The bin folder comes first so its xdg-open wins over any installed one.
            start.Environment["PATH"] = bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var process = Process.Start(start)!;
            // A hung child fails the test after 60 seconds instead of blocking the run.
            Assert.True(process.WaitForExit(60_000));
            return process.ExitCode;
        }

        private static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Owner read, write and execute, so the shebang script can run directly.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Serves one download on 127.0.0.1 and returns its URL.
        private static string ServeOnce(byte[] body)
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Not awaited: the task answers exactly one request, then disposes the listener.
            _ = Task.Run(async () =>
            {
                using (listener)
                {
                    var context = await listener.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            // The listener's prefix is the server root, so this path is accepted.
            return $"http://127.0.0.1:{port}/MeldaRel.exe";
        }
    }
}
