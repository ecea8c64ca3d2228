/*
 * Runs a trial-period check by keeping an install date and a last run date as Base64-encoded JSON
 * under the user's roaming application data folder. ValidateTrial creates, reads and rewrites that
 * file, while GetRemainingDays only reads it. Both read through Decode and JsonConvert, and
 * SaveLicense writes through JsonConvert and Encode, so the stored format stays symmetric. CodePin
 * is a plain name, code and creation date record with no behaviour of its own.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CodedSlide
{
    public class CodePin
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public static class LicenseManager
    {
        private const int TRIAL_DAYS = 15;
        /// <summary>
        /// The CodedSlide folder is shared with HistoryManager, which keeps history.json beside the
        /// file named here.
        /// </summary>
        private static readonly string LicenseFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CodedSlide");
        private static readonly string LicenseFilePath = Path.Combine(LicenseFolderPath, "sys_config.dat");

        public class LicenseData
        {
            public DateTime InstallDate { get; set; }
            public DateTime LastRunDate { get; set; }
        }

        /// <summary>
        /// Returns false only when the stored install date is more than TRIAL_DAYS whole days old.
        /// Every other outcome returns true with message describing the state, including a first
        /// run, an unreadable file that gets replaced, and an exception from the check itself.
        /// </summary>
        public static bool ValidateTrial(out string message)
        {
            try
            {
                if (!Directory.Exists(LicenseFolderPath))
                {
                    Directory.CreateDirectory(LicenseFolderPath);
                }

                LicenseData data;
                DateTime now = DateTime.Now;

                if (File.Exists(LicenseFilePath))
                {
                    try
                    {
                        string encryptedText = File.ReadAllText(LicenseFilePath);
                        // Decode throws on text that is not valid Base64, which lands in the catch
                        // below and replaces the file with a fresh install date.
                        string json = Decode(encryptedText);
                        data = JsonConvert.DeserializeObject<LicenseData>(json);
                    }
                    catch
                    {
                        // Unreadable file: start a new install date
                        data = new LicenseData { InstallDate = now, LastRunDate = now };
                        SaveLicense(data);
                    }
                }
                else
                {
                    // First run
                    data = new LicenseData { InstallDate = now, LastRunDate = now };
                    SaveLicense(data);
                    message = $"Testing Period started. You have {TRIAL_DAYS} days remaining.";
                    return true;
                }

                TimeSpan usedTime = now - data.InstallDate;
                // The cast truncates, so only completed days count. At 15.9 days after install,
                // daysUsed is 15 and daysRemaining is 0, and the trial is still valid. At 16.0
                // days, daysUsed is 16, which is over TRIAL_DAYS and expires.
                int daysUsed = (int)usedTime.TotalDays;
                int daysRemaining = TRIAL_DAYS - daysUsed;

                if (daysUsed > TRIAL_DAYS)
                {
                    message = "Your 15-day Testing Period has expired. Please contact the developer to purchase a license.";
                    return false;
                }

                // Update last run date
                data.LastRunDate = now;
                // LastRunDate is written only on a valid run; the expired branch returns before
                // this and leaves the file unchanged.
                SaveLicense(data);

                message = $"Testing Period Valid. {daysRemaining} days remaining.";
                return true;
            }
            catch (Exception ex)
            {
                // If the check itself fails, allow usage
                message = "License check warning: " + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Reads the file without creating or rewriting it, so calling it never starts or resets a
        /// trial. A missing or unreadable file reports the full TRIAL_DAYS. The result is clamped
        /// at zero, so 20 days used gives 15 - 20 = -5 and returns 0.
        /// </summary>
        public static int GetRemainingDays()
        {
             try
            {
                if (!File.Exists(LicenseFilePath))
                    return TRIAL_DAYS; // Fresh start

                string encryptedText = File.ReadAllText(LicenseFilePath);
                string json = Decode(encryptedText);
                var data = JsonConvert.DeserializeObject<LicenseData>(json);

                TimeSpan usedTime = DateTime.Now - data.InstallDate;
                int daysUsed = (int)usedTime.TotalDays;
                int daysRemaining = TRIAL_DAYS - daysUsed;
                return Math.Max(0, daysRemaining);
            }
            catch
            {
                return TRIAL_DAYS;
            }
        }

        /// <summary>
        /// Overwrites the whole file, and the folder must already exist; ValidateTrial creates it
        /// before any call here.
        /// </summary>
        private static void SaveLicense(LicenseData data)
        {
            string json = JsonConvert.SerializeObject(data);
            string encryptedText = Encode(json);
            File.WriteAllText(LicenseFilePath, encryptedText);
        }

        // Simple Base64 encoding to "hide" it from casual editing
        private static string Encode(string plainText)
        {
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        private static string Decode(string base64EncodedData)
        {
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
