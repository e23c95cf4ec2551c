/*
 * Contract for per-user app settings in the registry: docking position, patient ID, ports, a site
 * ID, run-at-login registration and a version stamp.
 */
namespace MeldaRel.Services
{
    public interface IRegistryService
    {
        (double? X, double? Y) GetDockingPosition();
        void SaveDockingPosition(double x, double y);
        string GetPatientID();
        string GetPortNumber(string appName);
        string GetHaloSiteId();
        bool IsStartupEnabled(string appName);
        bool AddToStartup(string appName, string exePath);
        void WriteCurrentVersion(string version);
    }
}
