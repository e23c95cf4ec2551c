/*
 * Checks a remote JSON manifest for a newer build; when one exists, it starts a separate updater
 * program and shuts the application down. Unless force is true, CheckForUpdatesAsync runs at most
 * once per 24 hours, using a timestamp kept in a current-user registry value. It then validates
 * the manifest, compares its version with the running assembly's and calls PerformUpdateAsync. The
 * timestamp is written only when the check finishes without an exception; failures are logged and
 * swallowed.
 */
using System;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

using System.Threading.Tasks;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using MeldaRel;

namespace MeldaRel.Services
{
    public interface IUpdateService
    {
        Task CheckForUpdatesAsync(bool force);
    }

    public class UpdateService : IUpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly IEventLogger _eventLogger;
        private readonly IRegistryService _registryService;
        private readonly string _manifestUrl = "https://updates.example/version-manifest.json";
        /// <summary>
        /// Points to the updater in the application's base directory; PerformUpdateAsync checks
        /// that the file exists before launching it.
        /// </summary>
        private readonly string _updaterPath;

        public UpdateService(HttpClient httpClient, IEventLogger eventLogger, IRegistryService registryService)
        {
            _httpClient = httpClient;
            _eventLogger = eventLogger;
            _registryService = registryService;

            _updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MeldaRel.Updater.exe");
        }

        public async Task CheckForUpdatesAsync(bool force = false)
        {
            _eventLogger.LogDetails($"CheckForUpdatesAsync() invoked at {DateTime.Now:O}{(force ? " (forced)" : "")}", EventLogEntryType.Information);
            try
            {
                if (!force)
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Software\RenlaNo\MyGPMPtool");
                    // A missing key, a missing value or unparseable text fails TryParse, so the
                    // check goes ahead. The value is written below in round-trip "O" format, which
                    // parses back here.
                    if (DateTime.TryParse(key?.GetValue("LastUpdateCheck")?.ToString(), out var last) &&
                        DateTime.Now - last < TimeSpan.FromHours(24))
                    {
                        _eventLogger.LogDetails("Skipping update check - too soon since last check.", EventLogEntryType.Information);
                        return;
                    }
                }

                var manifestString = await _httpClient.GetStringAsync(_manifestUrl);
                _eventLogger.LogDetails($"Fetched update manifest. {manifestString}", EventLogEntryType.Information);
                // A JSON null deserialises to null and is turned into an exception. Missing
                // properties keep their empty defaults and fail the field check instead.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestString) ?? throw new InvalidOperationException("Invalid manifest");
                if (string.IsNullOrWhiteSpace(manifest.Version) ||
                                    string.IsNullOrWhiteSpace(manifest.ExeUrl) ||
                                    string.IsNullOrWhiteSpace(manifest.Checksum))
                {
                    throw new InvalidOperationException("Manifest is missing required fields.");
                }
                var current = System.Reflection.Assembly
                  .GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";


                if (new Version(manifest.Version) > new Version(current))
                {

                    _eventLogger.LogDetails($"Update available: {manifest.Version} > {current}", EventLogEntryType.Information);
                    await PerformUpdateAsync(manifest);
                }
                else
                {
                    _eventLogger.LogDetails("No update available.", EventLogEntryType.Information);

                }

                // Reached even after an update launch fails, because PerformUpdateAsync catches
                // its own errors; CreateSubKey also creates the key when it is absent.
                using var reg = Registry.CurrentUser.CreateSubKey(@"Software\RenlaNo\MyGPMPtool");
                reg?.SetValue("LastUpdateCheck", DateTime.Now.ToString("O"));

                _eventLogger.LogDetails("Updated LastUpdateCheck in registry.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Update check failed: " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Properties are matched to JSON keys by System.Text.Json's default case-sensitive rules.
        /// </summary>
        public class UpdateManifest
        {
            public string Version { get; set; } = string.Empty;
            public string ExeUrl { get; set; } = string.Empty;
            public string Checksum { get; set; } = string.Empty;
        }

        private async Task PerformUpdateAsync(UpdateManifest manifest)
        {
            try
            {
                App.TrayIcon?.ShowBalloonTip(
                    "MeldaRel Update",
                    $"Updating to v{manifest.Version}…",
                    BalloonIcon.Info);
                _eventLogger.LogDetails($"Launching updater for version {manifest.Version}", EventLogEntryType.Information);

                // Leaves the balloon tip on screen for 1.5 seconds before the updater starts and
                // the application shuts down.
                await Task.Delay(1500);

                if (!File.Exists(_updaterPath))
                    throw new FileNotFoundException("Updater executable not found.", _updaterPath);


                // ArgumentList passes the download URL, the version and the checksum as three
                // separate arguments, in that order.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _updaterPath,
                    ArgumentList = { manifest.ExeUrl, manifest.Version, manifest.Checksum },
                    UseShellExecute = true
                });

                // Shutdown is sent to the application's dispatcher because the code after the
                // await may not be running on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails($"Update perform failed: {ex}", EventLogEntryType.Error);
            }
        }
    }
}
