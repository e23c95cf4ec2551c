/*
 * Installs an application for the current user without needing machine-wide rights. It copies four
 * files embedded in the installer assembly into a per-user folder under local application data,
 * then creates desktop and Start Menu shortcuts. It also registers the executable to start at
 * logon, records the install in the current user's registry hive, launches the program and deletes
 * the desktop shortcut that started the installer. Main runs these steps in order and uses
 * ExtractResource and CreateShortcut as helpers. Any failure that escapes the inner handlers is
 * printed to the console, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MyGPMPToolInstaller
{
    class Program
    {
        /// <summary>
        /// The args parameter is not read; every path comes from the fixed publisher and app name.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                string publisher = "RenlaNo";
                string appName = "MyGPMPtool";
                // This relative key is read before extraction and written at the end, so both uses
                // share this one value.
                string registryPath = $@"Software\{publisher}\{appName}";

                string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    publisher,
                    appName);



                using (var key = Registry.CurrentUser.OpenSubKey(registryPath))
                {
                    if ((key?.GetValue("Installed") as int?) == 1)
                    {
                        Console.WriteLine("Already installed.");
                    }
                }

                Directory.CreateDirectory(installDir);

                string exeName = "MeldaRel.exe";
                string updaterName = "MeldaRel.Updater.exe";
                string configName = "appsettings.json";
                string uninstallerName = "MyGPMPtool.Uninstaller.exe";

                // Each call overwrites any existing file at the destination because of
                // FileMode.Create. A missing resource throws, which skips every later step and
                // lands in the outer catch.
                ExtractResource(exeName, Path.Combine(installDir, exeName));
                ExtractResource(updaterName, Path.Combine(installDir, updaterName));
                ExtractResource(configName, Path.Combine(installDir, configName));
                ExtractResource(uninstallerName, Path.Combine(installDir, uninstallerName));

                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{appName}.lnk");

                // COM errors are caught per shortcut so a failed shortcut does not stop the
                // registry steps or the launch. Other exception types still reach the outer catch.
                try
                {
                    CreateShortcut(Path.Combine(installDir, exeName), desktopShortcut, installDir);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Console.WriteLine("Failed to create desktop shortcut. You may need to run the installer with elevated permissions.");
                }

                string startMenuDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs",
                    appName);

                // CreateDirectory does not fail when the folder already exists, so a rerun passes
                // this step.
                Directory.CreateDirectory(startMenuDir);

                string startMenuShortcut = Path.Combine(startMenuDir, $"{appName}.lnk");

                try
                {
                    CreateShortcut(Path.Combine(installDir, exeName), startMenuShortcut, installDir);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Console.WriteLine("Failed to create Start Menu shortcut. You may need to run the installer with elevated permissions.");
                }

                // A value under the per-user Run key makes Windows start the executable at each
                // logon of this user. The value is named after the app, so a rerun replaces the
                // entry and does not add a second one.
                using (var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    runKey.SetValue(appName, Path.Combine(installDir, exeName));
                }

                // Installed is stored as DWORD 1, which matches the int check made before
                // extraction.
                using var appKey = Registry.CurrentUser.CreateSubKey(registryPath);
                appKey.SetValue("Installed", 1, RegistryValueKind.DWord);
                appKey.SetValue("InstallDir", installDir);

                // The installer starts the program through the shell and does not wait for it to
                // exit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(installDir, exeName),
                    WorkingDirectory = installDir,
                    UseShellExecute = true
                });
                // ── Removing installer shortcut ──────────────────────────────────────
                string installerShortcutName = "Initialize MyGPMPtool.lnk";
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string installerShortcutPath = Path.Combine(desktopPath, installerShortcutName);

                // Removal is best-effort: any exception is only printed, and success is still
                // reported.
                try
                {
                    if (File.Exists(installerShortcutPath))
                    {
                        File.Delete(installerShortcutPath);
                        Console.WriteLine($"Removed installer shortcut: {installerShortcutName}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Could not remove installer shortcut (non-critical): {ex.Message}");
                }

                Console.WriteLine("Installation completed successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Installation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the first manifest resource whose name ends with "." plus fileName, ignoring case,
        /// so any namespace or folder prefix is accepted. For example,
        /// "X.Resources.appsettings.json" matches "appsettings.json". If two resources share a file
        /// name, the list order decides which one is used.
        /// </summary>
        static void ExtractResource(string fileName, string destPath)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
                throw new InvalidOperationException($"Embedded resource not found: {fileName}");
            // The null-forgiving operator relies on the name coming from this same assembly's
            // resource list.
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var file = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(file);
        }

        /// <summary>
        /// Writes a .lnk file through the COM class with the CLSID below, using late-bound dynamic
        /// calls so no interop assembly is referenced. COM failures surface as COMException, which
        /// Main catches per shortcut.
        /// </summary>
        static void CreateShortcut(string targetPath, string shortcutPath, string workingDir)
        {
            Type? wshType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            dynamic? shell = Activator.CreateInstance(wshType!);
            dynamic shortcut = shell!.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            // Pointing the icon at the target executable makes the shortcut show that program's
            // own icon.
            shortcut.IconLocation = targetPath;
            shortcut.Save();
        }
    }
}
