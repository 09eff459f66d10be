/*
 * Clears or uploads the qscript*.log files kept in a logs folder beside the executable, and
 * reports its own outcomes to the "AlnovioSync" NLog logger. Both public methods first flush NLog
 * so that pending entries reach disk, then find the files through GetLogsDirectory. To upload, it
 * zips every matching log into a temporary archive next to the executable, sends the archive
 * through S3Helper.UploadReportToS3, and removes it afterwards whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using NLog;

namespace ObvoVo.Helper
{
    /// <summary>
    /// Clears and uploads the qscript*.log files.
    /// </summary>
    public static class QScriptLogHelper
    {
        private static readonly Logger SyncLogger = LogManager.GetLogger("AlnovioSync");
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(5);

        public static void ClearQScriptLogs()
        {
            // Flushing first, for at most FlushTimeout, lets buffered log entries be written
            // before their files are deleted.
            LogManager.Flush(FlushTimeout);

            string logsDir = GetLogsDirectory();
            if (!Directory.Exists(logsDir))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(logsDir, "qscript*.log"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted, such as one still held open, is logged and
                    // skipped, so the remaining files are still tried.
                    SyncLogger.Warn(ex, "Failed to delete QScript log file: {0}", file);
                }
            }
        }

        /// <summary>
        /// pharmacyConfig must not be null, because its queue name is read before the try block and
        /// an error there is not caught here.
        /// </summary>
        public static void UploadQScriptLogsToS3(OIPharmacyConfigDTO pharmacyConfig)
        {
            LogManager.Flush(FlushTimeout);

            string logsDir = GetLogsDirectory();
            if (!Directory.Exists(logsDir))
            {
                SyncLogger.Info("QScript log upload skipped: logs directory not found.");
                return;
            }

            string[] logFiles = Directory.GetFiles(logsDir, "qscript*.log");
            if (logFiles.Length == 0)
            {
                SyncLogger.Info("QScript log upload skipped: no qscript log files found.");
                return;
            }

            // The name joins the queue name with a local timestamp: day, month, four-digit year,
            // "T", then 24-hour time to the second. For example, queue "q1" gives
            // "qscript_q1_<stamp>.zip".
            string zipFileName = string.Format(
                "qscript_{0}_{1}.zip",
                pharmacyConfig.AWSSQSQueueName,
                DateTime.Now.ToString("ddMMyyyyTHHmmss"));

            string zipPath = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath),
                zipFileName);

            try
            {
                using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (string filePath in logFiles)
                    {
                        archive.CreateEntryFromFile(
                            filePath,
                            Path.GetFileName(filePath),
                            CompressionLevel.Optimal);
                    }
                }

                // S3Helper may put its configured folder in front of this key, giving
                // "<folder>/qscript/<zip name>".
                string s3Folder = "qscript/" + zipFileName;

                using (FileStream zipStream = File.OpenRead(zipPath))
                {
                    string s3Url = S3Helper.UploadReportToS3(zipStream, s3Folder, "application/zip");

                    // UploadReportToS3 returns the object key on success and an empty string when
                    // S3 rejects the upload, so an empty value means failure.
                    if (string.IsNullOrEmpty(s3Url))
                    {
                        SyncLogger.Error("QScript log upload failed for {0}", zipFileName);
                    }
                    else
                    {
                        SyncLogger.Info("QScript logs uploaded to S3: {0}", s3Url);
                    }
                }
            }
            catch (Exception ex)
            {
                SyncLogger.Error(ex, "QScript log upload failed for {0}", zipFileName);
            }
            finally
            {
                // The temporary archive is removed after success or failure, and a delete error is
                // only logged so it cannot hide the upload result.
                if (File.Exists(zipPath))
                {
                    try
                    {
                        File.Delete(zipPath);
                    }
                    catch (Exception ex)
                    {
                        SyncLogger.Warn(ex, "Failed to delete temporary QScript zip: {0}", zipPath);
                    }
                }
            }
        }

        private static string GetLogsDirectory()
        {
            return Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath),
                "logs");
        }
    }
}
