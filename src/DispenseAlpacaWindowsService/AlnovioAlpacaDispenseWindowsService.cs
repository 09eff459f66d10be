/*
 * Runs the background sync service. OnStart reads settings, logs in with retries, builds the SQS
 * settings and fetches the pharmacy configuration, then starts two timers. One timer polls the SQS
 * queue and sends each message either to the Alpaca load process or to a log upload to S3; the
 * other periodically reconciles file transfer statuses. Each timer handler stops its own timer on
 * entry and restarts it in finally, so the next tick is scheduled only after the current run ends.
 * The login token is shared through the static AlnoVioCloudHelper.token field.
 */
using ObvoVo;
using ObvoVo.Controller;
using System;
using System.Timers;
using Newtonsoft.Json;
using NLog;
using ObvoVo.Helper;
using System.IO.Compression;
using ObvoVo.Models;
using System.IO;


namespace DispenseAlpacaWindowsService
{
    public class AlnovioAlpacaDispenseWindowsService
    {
        
        private static Logger logger = LogManager.GetLogger("AlnovioAlpacaSync");
        private Timer timer;
        private Timer checkFileTransferTimer;

        /// <summary>
        /// Poll interval in milliseconds, taken from Upload_Interval and also used to report the
        /// pause in seconds.
        /// </summary>
        private double timerInterval;
        WebApiConfig webApiConfig;
        SQSConfig sqsConfig;
        OIPharmacyConfigDTO pharmacyConfig;
        Messenger messenger;
        /// <summary>
        /// Local copy of the login token, kept in step with AlnoVioCloudHelper.token after each
        /// processed message.
        /// </summary>
        ObvoVo.Helper.Token token;
        public void OnStart()
        {

            try
            {
                ConfigurationHelper.CreateConfigurationFile();
                logger.Info($"Service has been started");
                webApiConfig = new WebApiConfig()
                {
                    URL = ConfigurationHelper.GetConfigValue("ApiURL"),
                    UserName = ConfigurationHelper.GetConfigValue("UserName"),
                    Password = ConfigurationHelper.GetConfigValue("PassWord"),
                    Client_Id = ConfigurationHelper.GetConfigValue("Client_Id"),
                    Client_Secret = ConfigurationHelper.GetConfigValue("Client_Secret"),

                };



                logger.Info($"Service has been started");

                // One Login plus at most nine ReLogin calls, so up to ten attempts before giving
                // up.
                int retryMax = 9;
                int failCount = 0;
                var loginCtrl = new LoginController(webApiConfig);

                logger.Info("Login into cloud server");
                token = loginCtrl.Login();
                while (token == null && failCount < retryMax)
                {

                    logger.Error($"Failed to login, try re-logging, {failCount + 1} times");
                    token = loginCtrl.ReLogin();
                    failCount++;
                }

                // If every attempt fails, the method returns without building the SQS settings or
                // starting either timer, so the service stays idle.
                if (token == null)
                {
                    logger.Error("Failed to login, and reach max retry");
                    return;
                }
                else
                {
                    // Stores the token in the static helper field; startAutoTask copies it back
                    // into the local field if it changes.
                    AlnoVioCloudHelper.token = token;

                }

                // Must be built before GetPharmacyConfigFromCloud, which writes the queue name
                // into it.
                sqsConfig = new SQSConfig()
                {
                    URL = DataSettingsManager.AWSHostLink,
                    AccessKeyID = EncryptHelper.DecryptString(DataSettingsManager.AWSAccessKey),
                    SecretAccessKey = EncryptHelper.DecryptString(DataSettingsManager.AWSSecretKey),
                    AWSSQSOwnerAccountId = EncryptHelper.DecryptString(DataSettingsManager.AWSSQSOwnerAccountId)
                };

                GetPharmacyConfigFromCloud();
                // Timer intervals are in milliseconds, so both settings are read as millisecond
                // values.
                timerInterval = Convert.ToDouble(DataSettingsManager.Upload_Interval);
                timer = new Timer(timerInterval);
                timer.Elapsed += startAutoTask;
                timer.Start();

                checkFileTransferTimer = new Timer(Convert.ToDouble(DataSettingsManager.CheckFileTransferInterval));
                checkFileTransferTimer.Elapsed += AutoCheckFileTransfer;
                checkFileTransferTimer.Start();

            }
            catch (Exception ex)
            {
                // Any startup failure is only logged; timers started before the failure keep
                // running.
                logger.Error($"{ex.ToString()}");

            }

        }

        private async void startAutoTask(object sender, ElapsedEventArgs e)
        {
            // Stopped first so the next tick waits until this run, including the awaited fetch,
            // finishes in the finally block.
            timer.Stop();

            try
            {
                // Re-fetches when the config is missing or has no PharmacyGuid; the check below
                // only needs a non-null config, so a config with an empty GUID still goes ahead.
                if (pharmacyConfig == null || string.IsNullOrEmpty(pharmacyConfig.PharmacyGuid))
                {
                    logger.Info("Awaiting recover Pharmacy Configure on AlnoVio Cloud...");
                    GetPharmacyConfigFromCloud();
                }

                if (pharmacyConfig != null)
                {
                    messenger = new Messenger(sqsConfig);

                    string message = await messenger.FetchMessageFromSQS(true);

                    if (message != null)
                    {
                        // The message is parsed twice: the first parse unwraps JSON that arrives
                        // as a quoted string, and the second maps the inner text to SQSReponse.
                        SQSReponse reponse = JsonConvert.DeserializeObject<SQSReponse>(JsonConvert.DeserializeObject(message).ToString());
                        ProcessUploadData(reponse);

                        //Update the token if it was changed
                        if (AlnoVioCloudHelper.token != token)
                        {
                            // Processing may replace the helper's token; the local copy follows
                            // it.
                            token = AlnoVioCloudHelper.token;
                        }

                        logger.Info($"message fetched {message}");

                    }
                    else
                    {
                        logger.Info($"Waiting for new msg in SQS. Pause for {TimeSpan.FromMilliseconds(timerInterval).TotalSeconds} seconds");
                    }



                }
                else
                {
                    logger.Error("Unable to get the pharmacy configuration. Failed to start Sync process");
                }



            }

            catch (Exception ex)
            {
                logger.Error($" {sqsConfig.AWSSQSQueue} Error {ex.Source} - {ex.ToString()}, wait {TimeSpan.FromMilliseconds(timerInterval).TotalSeconds} second and retry.");
            }
            finally
            {
                timer.Start();
            }

        }

        private void GetPharmacyConfigFromCloud()
        {
            try
            {
                var url = $"{webApiConfig.URL}/{"sqs/api/pharconfigsqs"}";
                var reponseConfig = AlnoVioCloudHelper.GetConfigFromCloud(webApiConfig, url);
                logger.Info($"reponseConfig url " + url);

                if (reponseConfig != null)
                {
                    logger.Info($"reponseConfig " + JsonConvert.DeserializeObject(reponseConfig).ToString());

                    // Uses the same double parse as SQS messages; if the config has no queue name,
                    // the local AWSSQSQueue setting is used instead.
                    pharmacyConfig = JsonConvert.DeserializeObject<OIPharmacyConfigDTO>(JsonConvert.DeserializeObject(reponseConfig).ToString());
                    sqsConfig.AWSSQSQueue = pharmacyConfig.SQSAlpacaQueueName ?? DataSettingsManager.AWSSQSQueue;
                    logger.Info($"Pharmacy config fetched succeed!");
                }
                else
                {
                    logger.Info($"Waiting for new msg get pharmacy config in SQS. Pause for {TimeSpan.FromMilliseconds(timerInterval).TotalSeconds} seconds");
                }




            }
            catch (Exception e)
            {
                // Failures are only logged; startAutoTask tries the fetch again on its next tick
                // while the config is still missing or has no GUID.
                logger.Error($"{e.ToString()}");
            }
        }


        private void ProcessUploadData(SQSReponse sqsReponse)
        {

            // Matching is exact and case-sensitive on both Target and Cmd; any other pair, or a
            // null field, is ignored without logging.
            if (sqsReponse.Target == "alpaca" && sqsReponse.Cmd == "load")
            {
                var alnoVioSyncController = new AlnoVioSyncController(webApiConfig, null, pharmacyConfig, sqsReponse, null);

                alnoVioSyncController.HandleAlpacaProcess();
            }
            else if (sqsReponse.Target == "programinfo" && sqsReponse.Cmd == "upload_alpaca_log")
            {
                UploadLogFileToAWSS3();
            }


        }

        public void OnStop()
        {
            logger.Info("All Task has been stoped");
        }
        public void UploadLogFileToAWSS3()
        {
            // The zip name carries a local timestamp in ddMMyyyyTHHmmss form, so uploads made in
            // different seconds get distinct names.
            var fileName = $"alnoVioAlpacaSync_{DateTime.Now.ToString("ddMMyyyyTHHmmss")}.zip";
            var folderName = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            var exportPath = Path.Combine(folderName, fileName);

            // Zips the logs folder beside the executable without making the folder itself the root
            // entry, then uploads the archive and deletes the local copy.
            ZipFile.CreateFromDirectory(folderName + "/logs/", exportPath, CompressionLevel.Optimal, false);

            S3Helper.UploadReportToS3(File.OpenRead(exportPath), fileName, "zip");
            File.Delete(Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), fileName));
        }

        private void AutoCheckFileTransfer(object sender, ElapsedEventArgs e)
        {
            // Stopped on entry and restarted in finally, so a slow check delays the next one
            // instead of overlapping it.
            checkFileTransferTimer.Stop();

            try
            {
                logger.Debug("version New: Checking  File Transfer");

                FileTransferController fileTransfer = new FileTransferController(webApiConfig);
                fileTransfer.CheckAlpacaFile();
            }
            catch (Exception ex)
            {
                // Errors are logged and the timer still restarts, so a failed check is retried on
                // the next interval.
                logger.Error("AutoCheckFileTransfer Error: " + ex.Message);
            }
            finally
            {
                checkFileTransferTimer.Start();
            }
        }
    }
}
