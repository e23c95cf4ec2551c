/*
 * Shows a small image window only while a target program's window is in the foreground and the
 * registry holds a usable patient ID, with the window matched by the current patient name. The
 * monitor service calls OnTargetWindowDetected, which uses GetIsTargetOnTopAsync to check the
 * foreground title and then shows or hides the window. _validTopWindowHandleGlobal carries the
 * last matched foreground handle from one check to the next. A press that does not move the window
 * opens a browser URL built from the doctor, patient and site IDs. A session unlock or remote
 * connect hides the window, reloads its image, places it again and asks for a new check.
 */
using MeldaRel.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using System.Web;
using System.Windows;

using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MeldaRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Started in Window_Loaded with OnTargetWindowDetected as its callback; ForceCheck is
        /// called after startup and again after a reconnect.
        /// </summary>
        private readonly Services.IWindowMonitorService _windowMonitorService;

        private readonly Services.IRegistryKeyReaderService _registryKeyReaderService;
        private readonly IConfiguration _configuration;
        private readonly Services.IEventLogger _eventLogger;

        /// <summary>
        /// Holds the foreground window handle that last matched the patient name, and is null when
        /// nothing is remembered. While that window stays in front, GetIsTargetOnTopAsync keeps
        /// returning true even if its title no longer matches.
        /// </summary>
        private IntPtr? _validTopWindowHandleGlobal;

        // Global stability for matching target icon window

        // P/Invoke declarations
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Copies at most count - 1 characters of the window title into the buffer and returns the
        /// copied length, which is 0 when there is no title.
        /// </summary>
        [DllImport("user32.dll")] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Subscribes to the static SessionSwitch event, which keeps a reference to this window
        /// until OnClosing removes the handler.
        /// </summary>
        public MainWindow(
            Services.IWindowMonitorService windowMonitorService, 
            Services.IRegistryKeyReaderService registryKeyReaderService, 
            IConfiguration configuration, Services.IEventLogger eventLogger)
        {
            InitializeComponent();
            _windowMonitorService = windowMonitorService;
            _registryKeyReaderService = registryKeyReaderService;
            _configuration = configuration;
            _eventLogger = eventLogger;
            SystemEvents.SessionSwitch += OnSessionSwitch;

            _validTopWindowHandleGlobal = null;
            _eventLogger.LogDetails("=== MeldaRel STARTED – _validTopWindowHandleGlobal reset to null ===", EventLogEntryType.Information);



            try
            {
                // Size and Border each fall back to a default when the setting is missing or not
                // an integer. Any exception in this block resets every setting to the same
                // defaults in the catch.
                var sizeStr = _configuration["AppSettings:Size"];
                var size = !string.IsNullOrEmpty(sizeStr) && int.TryParse(sizeStr, out var s) ? s : 100;
                Height = size;
                // Width is size times 3.5555555555555554, so the default size of 100 gives 100 by
                // about 355.56, the same pair the catch block sets directly.
                Width = size * 3.5555555555555554;

                var borderStr = _configuration["AppSettings:Border"];
                var borderVal = !string.IsNullOrEmpty(borderStr) && int.TryParse(borderStr, out var b) ? b : 2;
                MainBorder.BorderThickness = new Thickness(borderVal);

                var color = _configuration["AppSettings:BlueHex"] ?? "#FF0000FF";
                // ConvertFromString throws on text that is not a colour, which sends control to
                // the catch and resets size and border as well as the brush.
                MainBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                ReloadImage();
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error setting initial window properties: " + ex.Message, EventLogEntryType.Error);
                Height = 100;
                Width = 355.55555555555554;
                MainBorder.BorderThickness = new Thickness(2);
                MainBorder.BorderBrush = new SolidColorBrush(Colors.Blue);
                ReloadImage();
            }
        }


        /// <summary>
        /// Runs once the native window handle exists, which the style calls below need.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);


            var hwnd = new WindowInteropHelper(this).Handle;
            // Both SetWindowLong calls start from this single read of the extended style, so the
            // second call replaces the first and leaves the original style plus both added flags.
            int extendedStyle = GetWindowLong(hwnd, -20);
            SetWindowLong(hwnd, -20, extendedStyle | 0x08000000);

            SetWindowLong(hwnd, -20, extendedStyle | 0x08000000 | 0x00080000);
            // An alpha of 255 keeps the now layered window fully opaque.
            SetLayeredWindowAttributes(hwnd, 0, 255, 0x2);
        }

        public void ReloadImage()
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole resource during EndInit, and Freeze then makes the
                // bitmap read-only so it can be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri("pack://application:,,,/Resources/mygp-1.jpg");
                image.EndInit();
                image.Freeze();

                NewImage.Source = image;
                // A red background marks a missing image; otherwise the border area behind the
                // image is transparent.
                MainBorder.Background = NewImage.Source == null ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.Transparent);
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error reloading image: " + ex.Message, EventLogEntryType.Error);
                MainBorder.Background = new SolidColorBrush(Colors.Red);
            }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            try
            {
                // Only remote connect and unlock are handled; every other session change is
                // ignored.
                if (e.Reason == SessionSwitchReason.RemoteConnect || e.Reason == SessionSwitchReason.SessionUnlock)
                {
                    _eventLogger.LogDetails($"RDP reconnect detected at {DateTime.Now:HH:mm:ss.fff}.", EventLogEntryType.Information);

                    // Window properties must be changed on the thread that owns the window, so the
                    // work is sent to its dispatcher.
                    Dispatcher.Invoke(async () =>
                    {

                        Hide();
                        ReloadImage();

                        InvalidateVisual();

                        var workArea = SystemParameters.WorkArea;
                        // Places the window 1/1.2 across and 1/8 down the free space, kept inside
                        // the work area and never negative. With a 1920 by 1040 work area and a
                        // 355.56 by 100 window, Left = min(1564.44, 1303.70) = 1303.70 and Top =
                        // min(940, 117.5) = 117.5.
                        Left = Math.Max(0, Math.Min(workArea.Width - (ActualWidth > 0 ? ActualWidth : Width), (workArea.Width - ActualWidth)/1.2));
                        Top = Math.Max(0, Math.Min(workArea.Height - (ActualHeight > 0 ? ActualHeight : Height), (workArea.Height - ActualHeight)/8));
                        _eventLogger.LogDetails($"Position reset: Left={Left}, Top={Top}, WorkArea={workArea.Width}x{workArea.Height}", EventLogEntryType.Information);

                        await Task.Delay(500);
                        // The window stays hidden until OnTargetWindowDetected decides to show it
                        // again after this new check.
                        _windowMonitorService.ForceCheck();
                    });
                }
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error in OnSessionSwitch: " + ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Without this the static event would keep the window reachable after it closes.
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            base.OnClosing(e);
        }

        /// <summary>
        /// Starts hidden, waits half a second, then uses the same 1/1.2 and 1/8 placement as the
        /// reconnect path but without clamping.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Hide();

                await Task.Delay(500);
                var workArea = SystemParameters.WorkArea;
                Left = (workArea.Width - ActualWidth)/1.2;
                Top = (workArea.Height - Height)/8;

                _eventLogger.LogDetails("STARTING monitoring for process: \"" + _configuration["AppSettings:ProgrammeName"] + "\"", EventLogEntryType.Information);

                // The monitor calls the callback with the found window handle, or with IntPtr.Zero
                // when the target is lost.
                _windowMonitorService.StartMonitoring(_configuration["AppSettings:ProgrammeName"], OnTargetWindowDetected);

                _windowMonitorService.ForceCheck();
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error in Window_Loaded: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private void OnTargetWindowDetected(IntPtr targetWindowHandle)
        {
            try
            {


                // A zero handle hides the window at once and forgets the remembered handle. Any
                // other handle shows the window only when the target is on top and the patient ID
                // is usable.
                Dispatcher.Invoke(async () =>
                {
                    // === Target lost due to HARD HIDE ===
                    if (targetWindowHandle == IntPtr.Zero)
                    {
                        if (IsVisible)
                        {
                            Hide();
                            Topmost = false;
                            _validTopWindowHandleGlobal = null;

                            _eventLogger.LogDetails("HARD HIDE: Best Practice lost focus", EventLogEntryType.Information);
                        }
                        return;
                    }



                    bool isTargetOnTop = await GetIsTargetOnTopAsync();
                    var registryOutcome = await _registryKeyReaderService.GetDoctorPatientIdAsync();
                    // A null outcome or a null ID becomes an empty string, which fails the check
                    // below.
                    var patientId = registryOutcome?.PatientID ?? "";

                    // The ID must be non-empty and must be neither "0" nor "e"; the click handler
                    // applies the same test before opening the browser.
                    if (isTargetOnTop && !string.IsNullOrEmpty(patientId) && patientId != "0" && patientId != "e")
                    {

                        // Show and Hide run only when visibility actually changes, so repeated
                        // callbacks with the same result neither toggle Topmost nor log again.
                        if (!IsVisible)
                        {
                            Show();
                            Topmost = true;
                            _eventLogger.LogDetails($"SHOW: Patient '{registryOutcome.CurrentPatient}' (ID: {patientId})", EventLogEntryType.Information);
                        }
                    }
                    else
                    {
                        if (IsVisible)
                        {
                            Hide();
                            Topmost = false;
                            _eventLogger.LogDetails("HIDE: No valid patient or BP not active", EventLogEntryType.Information);
                        }
                    }

                });
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error in OnTargetWindowDetected: " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns true when the foreground title contains the registry patient name, equals the
        /// configured icon window name, or belongs to the handle remembered from the last name
        /// match. For example, with patient "smith" and foreground title "chart - smith, j", the
        /// name matches and the handle is stored. If the title then changes while the same window
        /// stays in front, the stored handle keeps the result true.
        /// </summary>
        private async Task<bool> GetIsTargetOnTopAsync()
        {
            try
            {
                var registryOutcome = await _registryKeyReaderService.GetDoctorPatientIdAsync();
                var patientName = registryOutcome.CurrentPatient?.ToLower().Trim();

                // Both sides are lower case, since GetWindowNameByHandle already lowers titles, so
                // the Contains and Equals tests ignore case.
                var topWindowName = GetTopWindowName().ToLower();
                IntPtr foregroundHwnd = GetForegroundWindow();

                // Strong match on valid patient name (consistent, non-reset reading from registry)  

                bool patientNameMatch = !string.IsNullOrEmpty(patientName) && topWindowName.Contains(patientName);

                // OR match our own always-on-top icon window (ensures we stay visible when clicking us)
                bool isSelfIcon = topWindowName.Equals(_configuration["windowDisplayNames:JalnodexFloatingIcon"].ToLower());



                // Stickiness: if same foreground window as last valid target, force keep

                bool isSameAsLast = _validTopWindowHandleGlobal == foregroundHwnd;


                // isSameAsLast is false while the remembered handle is null, because a null
                // nullable never equals a value. Stickiness therefore applies only after a name
                // match has stored a handle.
                bool finalResult = patientNameMatch || isSelfIcon || isSameAsLast;


                // Update only on solid match, and only reset if completely lost (avoids flicker/reset)

                if (finalResult && patientNameMatch && foregroundHwnd != IntPtr.Zero)
                {
                    // Only a name match on a real handle updates the remembered handle; a true
                    // result from the icon test or stickiness alone leaves it unchanged.
                    _validTopWindowHandleGlobal = foregroundHwnd;



                }
                else if (!finalResult)
                {
                    // The handle is cleared only when all three tests fail, so a new name match is
                    // needed before the window becomes sticky again.
                    _validTopWindowHandleGlobal = null;

                }

                return finalResult;
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("GetIsTargetOnTopAsync error: " + ex.Message, EventLogEntryType.Error);
                // Any error, including a failed registry read, counts as not on top, which makes
                // the caller hide the window.
                return false;
            }
        }

        /// <summary>
        /// Returns the parent window's title when it is non-blank, and otherwise the foreground
        /// window's own title; both come back lower case or empty.
        /// </summary>
        private string GetTopWindowName()
        {
            try
            {
                var hWnd = GetForegroundWindow();
                var parentWindowHandle = GetParent(hWnd);
                var parentWindowTitle = GetWindowNameByHandle(parentWindowHandle);
                var mainWindowTitle = GetWindowNameByHandle(hWnd);
                return string.IsNullOrEmpty(parentWindowTitle.Trim()) ? mainWindowTitle : parentWindowTitle;

            }
            catch
            {
                return string.Empty;
            }
        }

        private string GetWindowNameByHandle(IntPtr handle)
        {

            try
            {
                StringBuilder sb = new StringBuilder(256);
                // The 256-character buffer caps titles at 255 characters. A zero return, which a
                // zero handle also gives, yields an empty string.
                return GetWindowText(handle, sb, 256) > 0 ? sb.ToString().ToLower() : "";
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// DragMove returns after the mouse button is released, so an unchanged Left and Top means
        /// a click rather than a drag. Only a click with a usable patient ID opens the browser.
        /// </summary>
        private async void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try

            {
                var startPos = new Point(Left, Top);
                DragMove();
            if (Left == startPos.X && Top == startPos.Y)
            {

                var registryResult = await _registryKeyReaderService.GetDoctorPatientIdAsync();
                var patientId = registryResult.PatientID;
                if (!string.IsNullOrEmpty(patientId) && patientId != "0" && patientId != "e")
                {
                    OpenBrowser();
                }

            }
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error in Window_MouseLeftButtonDown: " + ex.Message, EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Reads the doctor and patient IDs from one registry call and the site ID from another. If
        /// any of the three is empty, it shows a message naming the missing ones and stops without
        /// opening anything.
        /// </summary>
        private async void OpenBrowser()
        {
            try
            {
                var baseUrl = _configuration["AppSettings:BrowserURL"];


                var patientRecord = await _registryKeyReaderService.GetDoctorPatientIdAsync();
                var doctorId = patientRecord.DoctorID;
                var patientId = patientRecord.PatientID;

                var practiceRecord = await _registryKeyReaderService.GetPracticeAndLocationDetailsAsync();
                var locationId = practiceRecord.LocationID;
                var siteId = practiceRecord.SiteID;

                var missingKeys = new List<string>();


                if (string.IsNullOrEmpty(doctorId)) missingKeys.Add("DoctorID");
                if (string.IsNullOrEmpty(patientId)) missingKeys.Add("PatientID");
                if (string.IsNullOrEmpty(siteId)) missingKeys.Add("SiteID");

                if (missingKeys.Any())
                {
                    string missingStr = string.Join(", ", missingKeys);
                    MessageBox.Show(
                        $"Cannot open browser: Missing required data:\n\n{missingStr}\n\n" +
                        $"Current values:\n" +
                        $"DoctorID: {(string.IsNullOrEmpty(doctorId) ? "<missing>" : doctorId)}\n" +
                        $"PatientID: {(string.IsNullOrEmpty(patientId) ? "<missing>" : patientId)}\n" +
                        $"SiteID: {(string.IsNullOrEmpty(siteId) ? "<missing>" : siteId)}",

                        "Missing Data", MessageBoxButton.OK, MessageBoxImage.Warning);

                    _eventLogger.LogDetails("Failed to open URL: Missing " + missingStr, EventLogEntryType.Warning);
                    return;
                }

                // ParseQueryString on an empty string gives a collection whose ToString
                // URL-encodes names and values, so IDs 123, 9 and 4 produce
                // ?patientId=123&siteId=9&doctorId=4.
                var queryParams = HttpUtility.ParseQueryString(string.Empty);
                queryParams["patientId"] = patientId;
                queryParams["siteId"] = siteId;
                queryParams["doctorId"] = doctorId;

                string url = $"{baseUrl}?{queryParams}";

                // With shell execute, the URL is handed to the system's default handler for it
                // instead of being run as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    Verb = "open"
                });

                _eventLogger.LogDetails("Browser opened successfully: " + url, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening browser:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _eventLogger.LogDetails("Error in OpenBrowser: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private void Version_Click(object sender, RoutedEventArgs e)
        {
            try

            {
                var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
                string message = "Version: " + version.ToString();
                MessageBox.Show(message, "App Version", MessageBoxButton.OK, MessageBoxImage.Information);
                _eventLogger.LogDetails("Version menu clicked: " + message, EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _eventLogger.LogDetails("Error in Version_Click: " + ex.Message, EventLogEntryType.Error);
            }
        }
    }
}
