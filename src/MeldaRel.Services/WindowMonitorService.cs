/*
 * Polls the foreground window every 500 ms and compares its owning process name with a target
 * name. While the target is in front, the callback receives the window handle on every tick. It
 * receives IntPtr.Zero once, when the target leaves the front or there is no foreground window;
 * _lastStateWasVisible is what detects that change. The timer's Elapsed event fires on a
 * thread-pool thread, so the callback can run off the UI thread and alongside a ForceCheck. Until
 * StartMonitoring sets the target and callback, checks only log.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;

namespace MeldaRel.Services
{
    public class WindowMonitorService : IWindowMonitorService
    {
        private readonly System.Timers.Timer _timer;
        private Action<IntPtr>? _onTargetWindowDetected;
        private string? _targetProcessName;
        /// <summary>
        /// True when the last notification was a show; hides are sent only when this changes from
        /// true to false.
        /// </summary>
        private bool _lastStateWasVisible;
        private readonly IEventLogger _eventLogger;

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Win32 calls that find the foreground window and the ID of the process that owns it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        public WindowMonitorService(IEventLogger eventLogger)
        {
            _eventLogger = eventLogger;
            // The timer is created stopped. AutoReset keeps its default, so ticks repeat until
            // StopMonitoring.
            _timer = new System.Timers.Timer(500);
            _timer.Elapsed += CheckTargetWindow;
            _lastStateWasVisible = false; // Start with assumption it's hidden
        }

        public void StartMonitoring(string processName, Action<IntPtr> onTargetWindowDetected)
        {
            // Lowercased and trimmed to match the comparison below. ProcessName has no extension,
            // so pass "notepad" rather than "Notepad.exe".
            _targetProcessName = processName.ToLower().Trim();
            _onTargetWindowDetected = onTargetWindowDetected;
            // Starting as visible also means that, if the target is not in front at the first
            // check, a hide is sent at once.
            _lastStateWasVisible = true; // We want to show immediately on startup if BP is active
            _timer.Start();
            // Force immediate check so floater appears right away if BP is active
            CheckTargetWindow(this, null);
        }

        /// <summary>
        /// The target and callback are kept, so StartMonitoring can resume with new values. A tick
        /// that is already running may still invoke the callback.
        /// </summary>
        public void StopMonitoring()
        {
            _timer.Stop();
            _eventLogger.LogDetails("Stopped monitoring.", EventLogEntryType.Information);
        }

        /// <summary>
        /// Runs a check synchronously on the caller's thread, independent of the timer.
        /// </summary>
        public void ForceCheck()
        {
            _eventLogger.LogDetails($"ForceCheck triggered at {DateTime.Now:HH:mm:ss.fff}", EventLogEntryType.Information);
            CheckTargetWindow(this, null);
        }

        private void CheckTargetWindow(object? sender, ElapsedEventArgs? e)
        {
            try
            {
                IntPtr hWnd = GetForegroundWindow();
                string processName = "Unknown";

                if (hWnd == IntPtr.Zero)
                {
                    _eventLogger.LogDetails("CheckTargetWindow: No foreground window (desktop?) → sending HIDE", EventLogEntryType.Information);
                    if (_lastStateWasVisible)
                    {
                        _onTargetWindowDetected?.Invoke(IntPtr.Zero); // tell UI to HIDE
                    }
                    _lastStateWasVisible = false;
                    return;
                }

                uint processId;
                // Only the process ID is used; the returned thread ID is ignored.
                GetWindowThreadProcessId(hWnd, out processId);

                try
                {
                    var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName.ToLower().Trim();
                    process.Dispose();
                }
                catch
                {
                    // The placeholder, like "Unknown", contains uppercase letters, so it can never
                    // equal the lowercased target.
                    processName = "<Access Denied or Exited>";
                }

                bool isTargetActive = processName == _targetProcessName;

                if (isTargetActive)
                {
                    if (!_lastStateWasVisible) // only log/trigger when transitioning to active
                    {
                        _eventLogger.LogDetails($"→ BP BECAME ACTIVE → triggering show flow", EventLogEntryType.Information);
                    }
                    // Invoked on every tick while the target is in front, not only on the
                    // transition, so the handler must tolerate repeated calls.
                    _onTargetWindowDetected?.Invoke(hWnd);
                    _lastStateWasVisible = true;
                }
                else if (_lastStateWasVisible) // only log/hide when transitioning from active
                {
                    _eventLogger.LogDetails($"→ BP NO LONGER ACTIVE → triggering HIDE", EventLogEntryType.Information);
                    _onTargetWindowDetected?.Invoke(IntPtr.Zero);
                    _lastStateWasVisible = false;
                }
                // If not transitioning, do nothing (state stable)
            }
            catch (Exception ex)
            {
                // Exceptions from the callback also land here, so a failing handler is logged and
                // the next tick still runs.
                _eventLogger.LogDetails($"CheckTargetWindow EXCEPTION: {ex.Message}", EventLogEntryType.Error);
            }
        }
    }
}
