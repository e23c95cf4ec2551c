/*
 * Contract for reading practice and site values, version, database server and port from the
 * registry, and for storing a docking position; the shown implementation reports failures by
 * returning fallback values.
 */
using MeldaRel.Services.Models;
using System.Threading.Tasks;

namespace MeldaRel.Services
{
    public interface IRegistryKeyReaderService
    {
        Task<RegistryKeySet1> GetDoctorPatientIdAsync();
        Task<RegistryKeySet2> GetPracticeAndLocationDetailsAsync();
        Task<string> GetUniquePatientDoctorIdPrefixAsync();
        Task<string> GetBpVersionAsync();
        Task<string> GetConnectionString();
        void SaveDockingPosition(double left, double top);
        (double? Left, double? Top) GetDockingPosition();
        Task<string> GetPort(string orgName);
    }
}
