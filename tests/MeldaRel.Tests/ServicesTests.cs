/*
 * Checks EventLogger, RegistryKeyReaderService and RegistryService against files and registry
 * values each test creates itself under DataHome. Config builds in-memory settings for the
 * configurable paths and key names. The registry values are written with Microsoft.Win32.Registry
 * before a service reads them, so the assertions fix which hive, key and value name each getter
 * uses and what it returns when a value is absent.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRel.Services;
using Microsoft.Win32;
using Xunit;

namespace MeldaRel.Tests
{
    public class ServicesTests : DataHomeTest
    {
        /// <summary>
        /// HKCU key shared by the doctor/patient getters, the practice getters and the site-based
        /// prefix.
        /// </summary>
        private const string BpGeneral = @"SOFTWARE\Best Practice Software\Best Practice\General";

        /// <summary>
        /// A configured path under local app data is used as given; one outside it falls back to
        /// DataHome/MeldaRel/MeldaRel.log.
        /// </summary>
        [Fact]
        public void EventLogger_WritesLevelPrefixedLines_ToTheConfiguredFileUnderLocalAppData_ElseToItsDefault()
        {
            var configured = Path.Combine(DataHome, "Logs", "app.log");
            new EventLogger(Config(("AppSettings:EventLog:FilePath", configured))).LogDetails("disk full", EventLogEntryType.Error);
            // Single() also shows the file was new and received one line; the level tag sits just
            // before the message.
            Assert.EndsWith("[ERROR] disk full", File.ReadAllLines(configured).Single());

            new EventLogger(Config(("AppSettings:EventLog:FilePath", "/var/tmp/elsewhere.log"))).LogDetails("started", EventLogEntryType.Warning);
            // The tag is padded to five characters, as "[WARN ]" shows.
            Assert.EndsWith("[WARN ] started", File.ReadAllLines(Path.Combine(DataHome, "MeldaRel", "MeldaRel.log")).Single());
        }

        [Fact]
        public async Task BestPracticeContext_IsReadFromItsGeneralKey_AndTheSiteCodeFromItsSiteId()
        {
            var reader = new RegistryKeyReaderService();
            // Before the key exists the prefix getter returns this fixed error text instead of
            // throwing.
            Assert.Equal("ThisIsErrorCode", await reader.GetUniquePatientDoctorIdPrefixAsync());

            // Left open for the whole test so SiteID can be deleted from it later.
            using var general = Registry.CurrentUser.CreateSubKey(BpGeneral);
            general.SetValue("PatientID", "1234");
            general.SetValue("LastUser", "7");
            general.SetValue("CurrentUser", "Dr Jane Smith");
            general.SetValue("CurrentPatient", "John Citizen");
            // Padded with spaces to show that PracticeName comes back trimmed.
            general.SetValue("PrName", " Main St Practice ");
            general.SetValue("LastLocation", "3");
            general.SetValue("SiteID", "42");

            var doctorPatient = await reader.GetDoctorPatientIdAsync();
            // LastUser is read as DoctorID and CurrentUser as DoctorName.
            Assert.Equal(("1234", "7", "Dr Jane Smith", "John Citizen"),
                (doctorPatient.PatientID, doctorPatient.DoctorID, doctorPatient.DoctorName, doctorPatient.CurrentPatient));

            var practice = await reader.GetPracticeAndLocationDetailsAsync();
            Assert.Equal(("Main St Practice", "3", "42"), (practice.PracticeName, practice.LocationID, practice.SiteID));

            // AES of "0000042", computed outside this code with openssl.
            Assert.Equal("6FF3520016E8547851E64ACAB9E4776B", await reader.GetUniquePatientDoctorIdPrefixAsync());

            general.DeleteValue("SiteID", true);
            practice = await reader.GetPracticeAndLocationDetailsAsync();
            // Once SiteID is deleted it comes back as an empty string, not null.
            Assert.Equal(("Main St Practice", "3", ""), (practice.PracticeName, practice.LocationID, practice.SiteID));
        }

        [Fact]
        public async Task BpVersionAndDatabaseServer_AreReadFromLocalMachine_UnderWow6432Node()
        {
            // The versions are written under WOW6432Node, the 32-bit view of the 64-bit registry,
            // so the test assumes a 64-bit OS.
            Assert.True(System.Environment.Is64BitOperatingSystem);
            using (var general = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\General"))
                general.SetValue("Version", "1.11.1.900 ");
            using (var database = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Database"))
                database.SetValue("Server", "BPSERVER\\BPSINSTANCE");
            var reader = new RegistryKeyReaderService();

            Assert.Equal("1.11.1.900", await reader.GetBpVersionAsync());
            // GetConnectionString returns the Database key's Server value as stored.
            Assert.Equal("BPSERVER\\BPSINSTANCE", await reader.GetConnectionString());
        }

        [Fact]
        public void RegistryService_ReadsAndWritesTheAppsOwnKeys()
        {
            using (var app = Registry.CurrentUser.CreateSubKey(@"Software\MeldaRelTest"))
            {
                app.SetValue("CurrentPatientId", "991");
                // Port values are named "<name>_Port" under the configured app key.
                app.SetValue("Halo_Port", "9191");
            }
            using (var halo = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Halo Connect\Halo Link"))
                halo.SetValue("HaloGuids", new[] { "", "site-guid-1", "site-guid-2" });
            // The Run key exists but has no MyGPMPtool value, so IsStartupEnabled starts out
            // false.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
            var service = new RegistryService(Config(
                ("AppSettings:RegistryPath", @"Software\MeldaRelTest"), ("AppSettings:RegistryKeyName", "CurrentPatientId")));

            Assert.Equal("991", service.GetPatientID());
            Assert.Equal("9191", service.GetPortNumber("Halo"));
            // No MeldaRel_Port value exists, so the default 8080 is returned.
            Assert.Equal("8080", service.GetPortNumber("MeldaRel"));
            Assert.Equal("site-guid-1", service.GetHaloSiteId());

            Assert.False(service.IsStartupEnabled("MyGPMPtool"));
            Assert.True(service.AddToStartup("MyGPMPtool", "/opt/MyGPMPtool/MeldaRel.exe"));
            Assert.True(service.IsStartupEnabled("MyGPMPtool"));

            // The version goes to Software\RenlaNo\MyGPMPtool, not the configured app key.
            service.WriteCurrentVersion("1.2.3.4");
            using var product = Registry.CurrentUser.OpenSubKey(@"Software\RenlaNo\MyGPMPtool");
            Assert.Equal("1.2.3.4", product?.GetValue("CurrentVersion"));
        }

        [Fact]
        public void DockingPosition_IsSavedAndReadBack_ThroughEachService()
        {
            // Empty configuration: docking position storage needs no configured keys.
            var registryService = new RegistryService(Config());
            registryService.SaveDockingPosition(120.5, 40);
            // Both coordinates, fractional part included, must read back exactly as saved.
            Assert.Equal(((double?)120.5, (double?)40), registryService.GetDockingPosition());

            var reader = new RegistryKeyReaderService();
            // The reader service keeps its own saved position, checked the same way.
            reader.SaveDockingPosition(300.25, 12);
            Assert.Equal(((double?)300.25, (double?)12), reader.GetDockingPosition());
        }
    }
}
