/*
 * Watches which process owns the foreground window and reports changes through a callback.
 */
using System;

namespace MeldaRel.Services
{
    public interface IWindowMonitorService
    {
        void StartMonitoring(string processName, Action<IntPtr> onTargetWindowDetected);
        void StopMonitoring();
        void ForceCheck();
    }
}
