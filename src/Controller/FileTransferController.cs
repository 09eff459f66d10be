/*
 * Reconciles transfer records held in the cloud with files on local disk. Each record counts as
 * successful when a matching CSV exists in the configured Alpaca export folder and as failed
 * otherwise. Only records whose status differs are sent back.
 */
using System.IO;
using ObvoVo.Helper;
using NLog;

namespace ObvoVo.Controller
{
    public class FileTransferController
    {
        private readonly WebApiConfig _webApiConfig;
        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        public FileTransferController(WebApiConfig webApiConfig)
        {
            _webApiConfig = webApiConfig;
        }

        public void CheckAlpacaFile()
        {
            string alpacaPath = DataSettingsManager.AlpacaBlistersOriginalFolder;
            // Stops before any cloud call when no export folder is configured.
            if (string.IsNullOrEmpty(alpacaPath))
            {
                logger.Error("The Alpaca export folder was not configured");
                return;
            }
            var listFilesTransfer = AlnoVioCloudHelper.GetFileTransfer(_webApiConfig);
            foreach (var fileItem in listFilesTransfer)
            {
                var name = fileItem.FileName;
                FileTransferStatus status = FileTransferStatus.Failed;
                // A record named "A12" is checked as A12.csv in the export folder; if that file is
                // missing, the status stays Failed.
                if (File.Exists(Path.Combine(alpacaPath, name + ".csv")))
                {
                    status = FileTransferStatus.Successful;
                }
                if (fileItem.Status != status)
                {
                    AlnoVioCloudHelper.UpdateFileTransferStatus(_webApiConfig, name, status);
                }
            }
        }
    }
}
