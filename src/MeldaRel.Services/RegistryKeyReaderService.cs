/*
 * Reads practice-software values from fixed registry keys in the current-user and local-machine
 * hives, and stores a docking position under its own current-user key. Every method catches
 * exceptions, writes the message to the console and returns whatever default or partial result it
 * had. GetUniquePatientDoctorIdPrefixAsync pads the site ID, AES-encrypts it and returns hex,
 * caching the result in a static field shared by all instances. None of the async methods awaits
 * real asynchronous work, so each runs to completion on the calling thread.
 */
using Microsoft.Win32;
using MeldaRel.Services.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRel.Services
{
    public class RegistryKeyReaderService : IRegistryKeyReaderService
    {
        /// <summary>
        /// Sentinel that marks the cache as not yet computed and is also the error result. Once a
        /// real code is stored here, later calls return it without reading the registry.
        /// </summary>
        private static String UniqueId = "ThisIsErrorCode";

        public RegistryKeyReaderService()
        {
        }

        /// <summary>
        /// Opens the General key read-only and copies four values. A missing key or value leaves
        /// the matching property empty, and an exception returns whatever was filled before it.
        /// </summary>
        public async Task<RegistryKeySet1> GetDoctorPatientIdAsync()
        {
            RegistryKeySet1 output = new RegistryKeySet1();

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General", false))
                {
                    if (key != null)
                    {
                        output.PatientID = key.GetValue("PatientID")?.ToString() ?? "";
                        output.DoctorID = key.GetValue("LastUser")?.ToString() ?? "";
                        output.DoctorName = key.GetValue("CurrentUser")?.ToString() ?? "";
                        output.CurrentPatient = key.GetValue("CurrentPatient")?.ToString() ?? "";
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetDoctorPatientID() " + ex.Message + " " + ex.Message);
                return output;
            }
        }

        /// <summary>
        /// Returns the cached code when one exists; otherwise reads SiteID, encrypts it and caches
        /// the result. When no code can be produced the sentinel is returned and nothing real is
        /// cached, so the next call tries again.
        /// </summary>
        public async Task<String> GetUniquePatientDoctorIdPrefixAsync()
        {
            if (UniqueId != "ThisIsErrorCode")
            {
                return UniqueId; // Already computed
            }
            String combinedKey = "ThisIsErrorCode";

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Best Practice Software\\Best Practice\\General", false))
                { 
                    // If the key is absent, the whole chain yields null and the block is skipped.
                    // If the key exists but SiteID does not, ToString is called on null, throws,
                    // and the catch returns the sentinel.
                    String siteID = key?.GetValue("SiteID").ToString()?.Trim();
                    if (siteID != null)
                    {
                        // If encryption fails, this stores the sentinel, which leaves the cache
                        // marked as uncomputed.
                        combinedKey = await GetUniqueSiteCodeAsync(siteID);
                        UniqueId = combinedKey; // Cache result
                    }
                }

                return combinedKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetUniquePatientDoctorIdPrefix() " + ex.Message + " " + ex.Message);
                return combinedKey;
            }
        }

        /// <summary>
        /// PrName and LastLocation fall back to empty when absent, but an absent SiteID makes
        /// ToString throw, and the catch then returns the object with the first two fields already
        /// set.
        /// </summary>
        public async Task<RegistryKeySet2> GetPracticeAndLocationDetailsAsync()
        {
            RegistryKeySet2 output = new RegistryKeySet2();

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General", false))
                {
                    if (key != null)
                    {
                        output.PracticeName = key?.GetValue("PrName")?.ToString()?.Trim() ?? "";
                        output.LocationID = key?.GetValue("LastLocation")?.ToString()?.Trim() ?? "";
                        output.SiteID = key?.GetValue("SiteID").ToString()?.Trim() ?? "";
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetPracticeAndLocationDetails() " + ex.Message + " " + ex.Message);
                return output;
            }
        }

        /// <summary>
        /// Reads Version from the local-machine hive, using the WOW6432Node path on 64-bit Windows,
        /// where keys of 32-bit programs are redirected. A missing key yields null rather than the
        /// empty start value; a missing value throws, and the empty string is returned.
        /// </summary>
        public async Task<String> GetBpVersionAsync()
        {
            String output = "";

            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\General", false))
                    {
                        output = key?.GetValue("Version").ToString()?.Trim();
                    }
                }
                else
                {
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General", false))
                    {
                        output = key?.GetValue("Version").ToString()?.Trim();
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetBpVersion() " + ex.Message + " " + ex.Message);
                return output;
            }
        }

        /// <summary>
        /// Same lookup pattern as GetBpVersionAsync, but reads the trimmed Server value from the
        /// Database key and returns only that value.
        /// </summary>
        public async Task<String> GetConnectionString()
        {
            String output = "";

            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Database", false))
                    {
                        output = key?.GetValue("Server").ToString()?.Trim();
                    }
                }
                else
                {
                    using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Best Practice Software\Best Practice\Database", false))
                    {
                        output = key?.GetValue("Server").ToString()?.Trim();
                    }
                }

                return output;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetConnectionString() " + ex.Message + " " + ex.Message);
                return output;
            }
        }

        /// <summary>
        /// Opens Software under the current user, then the subkey named by orgName, and reads Port.
        /// If that subkey does not exist, GetValue is called on null, the exception is caught and
        /// the empty string is returned.
        /// </summary>
        public async Task<String> GetPort(String orgName)
        {
            String output = "";

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software", false))
                {
                    if (key != null)
                    {
                        output = key.OpenSubKey(orgName, true).GetValue("Port")?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetPort() " + ex.Message + " " + ex.Message);
            }

            return output;
        }

        /// <summary>
        /// CreateSubKey opens or creates the key. Doubles go through SetValue's object overload,
        /// which stores them in string form that GetDockingPosition converts back.
        /// </summary>
        public void SaveDockingPosition(double left, double top)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ZalviVik\Docking"))
                {
                    key.SetValue("Left", left);
                    key.SetValue("Top", top);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService SaveDockingPosition() " + ex.Message + " " + ex.Message);
            }
        }

        /// <summary>
        /// When the key exists, an absent coordinate comes back as NaN rather than null. (null,
        /// null) is returned only when the key is missing or a stored value cannot be converted.
        /// </summary>
        public (double? Left, double? Top) GetDockingPosition()
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\ZalviVik\Docking"))
                {
                    if (key != null)
                    {
                        double left = Convert.ToDouble(key.GetValue("Left", double.NaN));
                        double top = Convert.ToDouble(key.GetValue("Top", double.NaN));
                        return (left, top);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetDockingPosition() " + ex.Message + " " + ex.Message);
            }

            return (null, null);
        }

        /// <summary>
        /// Encrypts the padded site ID with AES in the library's default mode and padding, using a
        /// fixed key and IV, so the same site ID always produces the same code. The key string must
        /// encode to 16, 24 or 32 UTF-8 bytes, or setting Key throws. For example, a seven-digit ID
        /// becomes 7 bytes, is padded to one 16-byte block and returns 32 uppercase hex characters.
        /// Any failure returns the sentinel.
        /// </summary>
        private async Task<String> GetUniqueSiteCodeAsync(String siteID)
        {
            try
            {
                String plainText = await GetModifiedPlainTextAsync(siteID);
                byte[] iv = new byte[16]; // zero IV
                byte[] encrypted;

                String key = "REPLACE_WITH_32_CHAR_SECRET_KEY!";

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    aes.IV = iv;

                    var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (var ms = new MemoryStream())
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes it and closes the CryptoStream, which
                        // writes the final padded block. ToArray must come after that; it still
                        // works on the closed MemoryStream.
                        using (var sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }
                        encrypted = ms.ToArray();
                    }
                }

                // Return hex output
                return Convert.ToHexString(encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetUniqueSiteCode() " + ex.Message + " " + ex.Message);
                return "ThisIsErrorCode";
            }
        }

        /// <summary>
        /// Left-pads with zeros to seven characters; for example, "4521" has three missing
        /// characters and becomes "0004521". IDs of seven or more characters are returned
        /// unchanged.
        /// </summary>
        private async Task<String> GetModifiedPlainTextAsync(String siteID)
        {
            try
            {
                Int32 requiredLength = 7;
                Int32 remainingNumberCount = requiredLength - siteID.Length;

                if (remainingNumberCount > 0)
                {
                    for (Int32 i = 0; i < remainingNumberCount; i++)
                    {
                        Int32 paddingDigit = 0;
                        siteID = paddingDigit.ToString() + siteID;
                    }
                }

                return siteID;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" RegistryKeyReaderService GetModifiedPlainText() " + ex.Message + " " + ex.Message);
                return siteID;
            }
        }
    }
}
