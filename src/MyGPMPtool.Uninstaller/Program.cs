/*
 * Removes MyGPMPtool's per-user install: its Run startup entry, its registry subtree, the desktop
 * shortcut, the Start menu folder and named files under local application data. The registry steps
 * are not wrapped, so an error there reaches the outer catch and skips every file step; each file
 * or folder removal goes through TryRemove, so one failure is reported and the rest still run.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace MyGPMPToolUninstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string publisher = "RenlaNo";
                string appName = "MyGPMPtool";
                string registryPath = $@"Software\{publisher}\{appName}";

                string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    publisher,
                    appName);

                using (var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // The ?. handles a missing Run key, which OpenSubKey returns as null, and
                    // false makes a missing value a no-op.
                    runKey?.DeleteValue(appName, false);
                }

                // Passing false lets an absent key pass, so a second run still reaches the file
                // steps.
                Registry.CurrentUser.DeleteSubKeyTree(registryPath, false);

                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{appName}.lnk");
                TryRemove(desktopShortcut, () => File.Delete(desktopShortcut));

                string startMenuDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs",
                    appName);
                // Directory.Delete throws on a missing folder, so this check keeps an already
                // removed folder from being reported.
                if (Directory.Exists(startMenuDir))
                {
                    TryRemove(startMenuDir, () => Directory.Delete(startMenuDir, true));
                }

                foreach (string fileName in new[] { "MeldaRel.exe", "MeldaRel.Updater.exe", "appsettings.json", "MyGPMPtool.Uninstaller.exe" })
                {
                    string filePath = Path.Combine(installDir, fileName);
                    TryRemove(filePath, () => File.Delete(filePath));
                }

                Console.WriteLine("Uninstallation completed successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Uninstallation failed: " + ex.Message);
            }
        }

        // Whatever cannot be deleted (on Windows, this uninstaller while it runs) is reported and left.
        static void TryRemove(string path, Action remove)
        {
            try
            {
                remove();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not remove {path} (left in place): {ex.Message}");
            }
        }
    }
}
