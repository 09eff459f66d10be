/*
 * Exposes the service's connection and scheduling settings as static string properties, each
 * looked up in the application's appSettings on every access, and stores the last synchronisation
 * time in a small text file. No property parses, validates or defaults its value. A missing key
 * therefore comes back as null, and any numeric, boolean or date meaning is left to whoever reads
 * it. The last-check methods share one file path. SetFredNXTLastCheck writes a timestamp there and
 * GetFredNXTLastCheck reads it back, and both log I/O errors instead of throwing them.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using NLog;

namespace ObvoVo
{
    /// <summary>
    /// Holds no state of its own apart from the logger. Every value comes from configuration or
    /// from the last-check file.
    /// </summary>
    public class DataSettingsManager
    {
        /// <summary>
        /// Named logger for the last-check methods below, which record their errors here instead of
        /// rethrowing them.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("AlnovioSync");
        /// <summary>
        /// The property name and the appSettings key differ here (the key is ApiURL), so searching
        /// the config for the property name finds nothing.
        /// </summary>
        public static string UATApiURL
        {
            get
            {
                return ConfigurationManager.AppSettings["ApiURL"];
            }
        }
        /// <summary>
        /// Reads the UserName key, not UserNameUAT; the same holds for PassWordUAT below, which
        /// reads PassWord.
        /// </summary>
        public static string UserNameUAT
        {
            get
            {
                return ConfigurationManager.AppSettings["UserName"];
            }
        }
        public static string PassWordUAT
        {
            get
            {
                return ConfigurationManager.AppSettings["PassWord"];
            }
        }
        public static string Client_Id
        {
            get
            {
                return ConfigurationManager.AppSettings["Client_Id"];
            }
        }
        public static string Client_Secret
        {
            get
            {
                return ConfigurationManager.AppSettings["Client_Secret"];
            }
        }
        /// <summary>
        /// Interval values are returned as text. A missing key yields null, so any conversion to a
        /// number has to allow for that.
        /// </summary>
        public static string Upload_Interval
        {
            get
            {
                return ConfigurationManager.AppSettings["Upload_Interval"];
            }
        }
        public static string Upload_IntervalSyncDispense
        {
            get
            {
                return ConfigurationManager.AppSettings["Upload_IntervalSyncDispense"];
            }
        }
        /// <summary>
        /// The AWS keys and queue identity below correspond one-to-one to the fields of SQSConfig,
        /// but nothing in this class builds that object.
        /// </summary>
        public static string AWSHostLink
        {
            get
            {
                return ConfigurationManager.AppSettings["AWSHostLink"];
            }
        }
        public static string AWSAccessKey
        {
            get
            {
                return ConfigurationManager.AppSettings["AWSAccessKey"];
            }
        }
        public static string AWSSecretKey
        {
            get
            {
                return ConfigurationManager.AppSettings["AWSSecretKey"];
            }
        }
        public static string AWSSQSOwnerAccountId
        {
            get
            {
                return ConfigurationManager.AppSettings["AWSSQSOwnerAccountId"];
            }
        }
        public static string AWSSQSQueue
        {
            get
            {
                return ConfigurationManager.AppSettings["AWSSQSQueue"];
            }
        }

        /// <summary>
        /// From here on each FredNXT property reads the key of the same name. Flags and dates such
        /// as FredNXTIsSyncPatient or FredNXTFromDate stay raw strings, not bools or DateTimes.
        /// </summary>
        public static string FredNXTURL
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTURL"];
            }
        }

        public static string FredNXTFredAccessKey
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTFredAccessKey"];
            }
        }

        public static string FredNXTAccessKey
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTAccessKey"];
            }
        }
        public static string FredNXTSubscriptionKey
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTSubscriptionKey"];
            }
        }

        public static string FredNXTSyncInterval
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTSyncInterval"];
            }
        }

        public static string FredNXTIsSyncPatient
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTIsSyncPatient"];
            }
        }

        public static string FredNXTIsSyncDrug
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTIsSyncDrug"];
            }
        }

        public static string FredNXTIsSyncDoctor
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTIsSyncDoctor"];
            }
        }

        public static string FredNXTUseFromDate
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTUseFromDate"];
            }
        }

        public static string FredNXTUseToDate
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTUseToDate"];
            }
        }

        public static string FredNXTSpecificFac
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTSpecificFac"];
            }
        }

        public static string FredNXTSpecificPat
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTSpecificPat"];
            }
        }

        public static string FredNXTEnableUpload
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTEnableUpload"];
            }
        }

        public static string FredNXTFromDate
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTFromDate"];
            }
        }

        public static string FredNXTToDate
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTToDate"];
            }
        }

        public static string FredNXTUseApiKey
        {
            get
            {
                return ConfigurationManager.AppSettings["FredNXTUseApiKey"];
            }
        }

        /// <summary>
        /// Returns the stored last-check time, or null when none can be read. A missing file, blank
        /// content, unparseable text and any exception all produce null.
        /// </summary>
        public static DateTime? GetFredNXTLastCheck()
        {
            try
            {
                var path = GetFredNXTLastCheckFilePath();
                // A missing file is treated the same as no recorded check and returns null.
                if (!File.Exists(path))
                    return null;
                var content = File.ReadAllText(path).Trim();
                if (string.IsNullOrEmpty(content))
                    return null;
                // Reads back the round-trip text written by SetFredNXTLastCheck. Text that does
                // not parse falls through to the final null instead of throwing.
                if (DateTime.TryParse(content, out var parsed))
                    return parsed;
            }
            catch (Exception ex)
            {
                // Read failures such as a locked file, a bad path or denied access are logged and
                // reported as null.
                logger.Error(ex.ToString());
            }
            return null;
        }

        public static void SetFredNXTLastCheck(DateTime lastCheck)
        {
            try
            {
                var path = GetFredNXTLastCheckFilePath();
                var directory = Path.GetDirectoryName(path);
                // Creates the configured folder on first use so that the write below does not fail
                // because the directory is missing.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // The "o" format keeps fractional seconds and the DateTime kind, so the stored
                // text parses back to the same instant.
                File.WriteAllText(path, lastCheck.ToString("o"));
            }
            catch (Exception ex)
            {
                // Write failures are only logged. The caller gets no signal, so the next read
                // returns the previous value, or null.
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the dataPathSyncAlnovio setting when it is non-empty, otherwise the executable's
        /// startup folder. For example, an unset key gives &lt;startup
        /// folder&gt;\frednxt_lastcheck.txt.
        /// </summary>
        private static string GetFredNXTLastCheckFilePath()
        {
            var dataPath = ConfigurationManager.AppSettings["dataPathSyncAlnovio"];
            if (string.IsNullOrEmpty(dataPath))
                dataPath = Application.StartupPath;
            return Path.Combine(dataPath, "frednxt_lastcheck.txt");
        }

        /// <summary>
        /// Returns the folder path as configured; nothing here checks that it exists.
        /// </summary>
        public static string AlpacaBlistersOriginalFolder
        {
            get
            {
                return ConfigurationManager.AppSettings["AlpacaBlistersOriginalFolder"];
            }
        }

        public static string CheckFileTransferInterval
        {
            get
            {
                return ConfigurationManager.AppSettings["CheckFileTransferInterval"];
            }
        }

        /// <summary>
        /// Like the other intervals, this is returned as unparsed text.
        /// </summary>
        public static string UpdateSyncStatusInterval
        {
            get
            {
                return ConfigurationManager.AppSettings["UpdateSyncStatusInterval"];
            }
        }

        /// <summary>
        /// Reads the Build_Version key, with an underscore, not BuildVersion.
        /// </summary>
        public static string BuildVersion
        {
            get
            {
                return ConfigurationManager.AppSettings["Build_Version"];
            }
        }
    }
}
