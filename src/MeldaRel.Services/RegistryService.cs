/*
 * Stores this app's settings under a current-user registry path read from configuration, with
 * defaults for each path and value name, and reads a site ID from a local-machine multi-string
 * value. It also registers the app to run at logon through the current user's Run key and records
 * a version under a fixed key. Each method catches exceptions, prints them to the console and
 * returns a fallback: null coordinates, an empty string, port 8080 or false.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Linq;

namespace MeldaRel.Services
{
    public class RegistryService : IRegistryService
    {
        private readonly string _registryPath;
        private readonly string _registryKeyName;
        private readonly string _haloRegistryPath;
        private readonly string _haloRegistryKeyName;
        /// <summary>
        /// Per-user Run key: each value name is an app, and its data is the command Windows
        /// launches at logon.
        /// </summary>
        private readonly string _startupRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Configuration values override the defaults. An empty configured string is kept as it is,
        /// because ?? only replaces null.
        /// </summary>
        public RegistryService(IConfiguration configuration)
        {
            _registryPath = configuration["AppSettings:RegistryPath"] ?? @"Software\WidgetSyncApp";
            _registryKeyName = configuration["AppSettings:RegistryKeyName"] ?? "PatientID";
            _haloRegistryPath = configuration["AppSettings:HaloRegistryPath"] ?? @"SOFTWARE\WOW6432Node\Halo Connect\Halo Link";
            _haloRegistryKeyName = configuration["AppSettings:HaloRegistryKeyName"] ?? "HaloGuids";
        }

        public (double? X, double? Y) GetDockingPosition()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryPath);
                if (key == null) return (null, null);

                // Each coordinate is parsed on its own with the current culture, so an absent or
                // unparseable value gives null for that axis only; for example, PositionX present
                // and PositionY missing gives (x, null).
                double? x = double.TryParse(key.GetValue("PositionX")?.ToString(), out double parsedX) ? parsedX : null;
                double? y = double.TryParse(key.GetValue("PositionY")?.ToString(), out double parsedY) ? parsedY : null;
                return (x, y);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading registry: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key writable. The doubles are stored in string form,
        /// which GetDockingPosition parses back.
        /// </summary>
        public void SaveDockingPosition(double x, double y)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(_registryPath);
                key.SetValue("PositionX", x);
                key.SetValue("PositionY", y);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing to registry: {ex.Message}");
            }
        }

        /// <summary>
        /// The value name comes from configuration; an absent key or value gives an empty string.
        /// </summary>
        public string GetPatientID()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryPath);
                return key?.GetValue(_registryKeyName)?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading PatientID: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// The value name is the app name plus "_Port"; for example, appName "Widget" reads
        /// Widget_Port. The method falls back to "8080" when the key or value is missing or the
        /// read fails.
        /// </summary>
        public string GetPortNumber(string appName)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryPath);
                return key?.GetValue($"{appName}_Port")?.ToString() ?? "8080";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading port number: {ex.Message}");
                return "8080";
            }
        }

        public string GetHaloSiteId()
        {
            try
            {
                Console.WriteLine($"Reading registry key: {_haloRegistryKeyName} at {_haloRegistryPath}");
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(_haloRegistryPath);
                if (key == null)
                {
                    Console.WriteLine($"Registry key {_haloRegistryPath} not found");
                    return string.Empty;
                }

                // Only a multi-string value passes the type check, because GetValue returns it as
                // string[]. The first non-empty entry is used; for example, {"", "abc"} gives
                // "abc", and an array of only empty strings gives an empty string.
                var value = key.GetValue(_haloRegistryKeyName);
                if (value is string[] haloGuids && haloGuids.Length > 0)
                {
                    string siteId = haloGuids.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? string.Empty;
                    Console.WriteLine($"Retrieved Halo Site ID: {siteId}");
                    return siteId;
                }

                Console.WriteLine("HaloGuids value is empty or not a multi-string");
                return string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading Halo Site ID: {ex.Message} {ex.StackTrace}");
                return string.Empty;
            }
        }

        /// <summary>
        /// An app counts as enabled when a value with its name exists in the Run key, whatever
        /// command that value holds.
        /// </summary>
        public bool IsStartupEnabled(string appName)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_startupRegistryPath);
                return key?.GetValue(appName) != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking startup: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true without writing when an entry already exists, so an existing entry with a
        /// different path is left unchanged. Otherwise it opens the Run key writable and adds the
        /// path; false means the key could not be opened or the write failed.
        /// </summary>
        public bool AddToStartup(string appName, string exePath)
        {
            try
            {
                if (IsStartupEnabled(appName)) return true;

                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_startupRegistryPath, true);
                if (key == null)
                {
                    Console.WriteLine("Could not open startup registry key for writing.");
                    return false;
                }
                key.SetValue(appName, exePath);
                Console.WriteLine($"Added {appName} to startup with path: {exePath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error adding to startup: {ex.Message}");
                return false;
            }
        }

        public void WriteCurrentVersion(string version)
        {
            try
            {
                // Uses a fixed key, separate from the configured path. CreateSubKey creates it
                // when absent, and the version is stored explicitly as a string.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\RenlaNo\MyGPMPtool");
                key?.SetValue("CurrentVersion", version, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write version to registry: " + ex.Message);
            }
        }
    }
}
