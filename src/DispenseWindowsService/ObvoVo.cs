/*
 * Runs the service's lifetime. OnStart writes the Windows service name to a file, opens the
 * DBreeze store, builds the cloud API and FredNXT settings, logs in with retries, loads the
 * pharmacy configuration, reports the service as syncing, restarts persisted scheduled tasks and
 * starts the timers. Each timer handler stops its own timer on entry and restarts it in finally,
 * so one handler's runs never overlap. SyncDispenseData and ProcessSQSMessageTask also share
 * syncTaskGate, so a timed dispense refresh and a queue command do not run together. Queue
 * messages and scheduled tasks are routed by ProcessUploadData on their Target and Cmd values.
 */
using DBreeze;
using DBreeze.Transactions;
using ObvoVo;
using ObvoVo.Controller;
using ObvoVo.Helper;
using ObvoVo.SQSMessage;
using PractiPakPlus.DatabaseModels.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;

namespace DispenseWindowsService
{
    /// <summary>
    /// Timers are created only after a successful login, so every handler below can rely on
    /// webApiConfig, sqsConfig and engine being set.
    /// </summary>
    public class ObvoVo
    {
        /// <summary>
        /// Polls SQS through ProcessSQSMessageTask every Upload_Interval milliseconds.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Drives SyncDispenseData every Upload_IntervalSyncDispense milliseconds.
        /// </summary>
        private System.Timers.Timer timer_syncDispenseData;
        /// <summary>
        /// Resends the current isSyncing value through StartSync every UpdateSyncStatusInterval
        /// milliseconds.
        /// </summary>
        private System.Timers.Timer syncStatusTimer;
        private System.Timers.Timer checkFileTransferTimer;
        /// <summary>
        /// Exists only for FredNXTV3 pharmacies with upload enabled. OnStart creates it without
        /// starting it; the first SyncFredNxtData run starts it in its finally block.
        /// </summary>
        private System.Timers.Timer timer_fredNxt;
        /// <summary>
        /// All three interval fields are in milliseconds, because System.Timers.Timer takes
        /// milliseconds.
        /// </summary>
        private double timer_syncDispenseDataInterval;
        private double timerInterval;
        private double timerFredNxtIntervalMs;
        private WebApiConfig webApiConfig;
        private FredNXTConfig fredConfig;
        private SQSConfig sqsConfig;
        /// <summary>
        /// Stays null until GetPharmacyConfigFromCloud succeeds. ProcessSQSMessageTask retries the
        /// load on each tick while it is null.
        /// </summary>
        private OIPharmacyConfigDTO pharmacyConfig;
        private Messenger messenger;
        /// <summary>
        /// Set by the login in OnStart, then replaced with AlnoVioCloudHelper.CurrentToken after
        /// each processed queue message.
        /// </summary>
        private Token token;
        /// <summary>
        /// Local store under dataPathSyncAlnovio. It holds the "schedule_task" table and the cached
        /// collections cleared by ClearDBreeze.
        /// </summary>
        DBreezeEngine engine;
        /// <summary>
        /// Initial and maximum count of 1, so only one of SyncDispenseData and
        /// ProcessSQSMessageTask holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim syncTaskGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True from startup until OnStop. StartSync resends it so the cloud keeps seeing the
        /// current state.
        /// </summary>
        private bool isSyncing;

        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        public void OnStart()
        {
            try
            {
                WriteServiceName();
                // The directory must exist before DBreezeEngine is built on it. The engine is
                // created once and reused if OnStart runs again.
                ConfigurationHelper.CreateConfigurationFile();
                string syncDispenseDBFilePath = ConfigurationManager.AppSettings["dataPathSyncAlnovio"];
                if (!Directory.Exists(syncDispenseDBFilePath))
                {
                    Directory.CreateDirectory(syncDispenseDBFilePath);
                }
                if (engine == null)
                {
                    engine = new DBreezeEngine(syncDispenseDBFilePath);
                }

                logger.Info("Service has been started");
                webApiConfig = new WebApiConfig()
                {
                    URL = ConfigurationHelper.GetConfigValue("ApiURL"),
                    UserName = ConfigurationHelper.GetConfigValue("UserName"),
                    Password = ConfigurationHelper.GetConfigValue("PassWord"),
                    Client_Id = ConfigurationHelper.GetConfigValue("Client_Id"),
                    Client_Secret = ConfigurationHelper.GetConfigValue("Client_Secret")
                };

                // An empty setting becomes false, null or a 3-hour SyncInterval. A non-empty value
                // that Convert cannot parse throws; the outer catch logs it and OnStart ends
                // before login.
                fredConfig = new FredNXTConfig()
                {
                    AccessKey = DataSettingsManager.FredNXTAccessKey,
                    EnableUpload = !string.IsNullOrEmpty(DataSettingsManager.FredNXTEnableUpload) && Convert.ToBoolean(DataSettingsManager.FredNXTEnableUpload),
                    FredAccessKey = DataSettingsManager.FredNXTFredAccessKey,
                    FromDate = !string.IsNullOrEmpty(DataSettingsManager.FredNXTFromDate) ? Convert.ToDateTime(DataSettingsManager.FredNXTFromDate) : (DateTime?)null,
                    IsSyncDoctor = !string.IsNullOrEmpty(DataSettingsManager.FredNXTIsSyncDoctor) && Convert.ToBoolean(DataSettingsManager.FredNXTIsSyncDoctor),
                    IsSyncDrug = !string.IsNullOrEmpty(DataSettingsManager.FredNXTIsSyncDrug) && Convert.ToBoolean(DataSettingsManager.FredNXTIsSyncDrug),
                    IsSyncPatient = !string.IsNullOrEmpty(DataSettingsManager.FredNXTIsSyncPatient) && Convert.ToBoolean(DataSettingsManager.FredNXTIsSyncPatient),
                    SpecificFac = DataSettingsManager.FredNXTSpecificFac,
                    SpecificPat = DataSettingsManager.FredNXTSpecificPat,
                    SubscriptionKey = DataSettingsManager.FredNXTSubscriptionKey,
                    SyncInterval = string.IsNullOrEmpty(DataSettingsManager.FredNXTSyncInterval) ? 3 : Convert.ToInt32(DataSettingsManager.FredNXTSyncInterval),
                    ToDate = !string.IsNullOrEmpty(DataSettingsManager.FredNXTToDate) ? Convert.ToDateTime(DataSettingsManager.FredNXTToDate) : (DateTime?)null,
                    URL = DataSettingsManager.FredNXTURL,
                    UseFromDate = !string.IsNullOrEmpty(DataSettingsManager.FredNXTUseFromDate) && Convert.ToBoolean(DataSettingsManager.FredNXTUseFromDate),
                    UseToDate = !string.IsNullOrEmpty(DataSettingsManager.FredNXTUseToDate) && Convert.ToBoolean(DataSettingsManager.FredNXTUseToDate),
                    IsFredApiKey = !string.IsNullOrEmpty(DataSettingsManager.FredNXTUseApiKey) && Convert.ToBoolean(DataSettingsManager.FredNXTUseApiKey),
                    LastCheck = DataSettingsManager.GetFredNXTLastCheck()
                };

                // Allows one Login and then up to 9 ReLogin calls, ten attempts in total, with no
                // wait between them.
                int retryCount = 9;
                int tryLogin = 0;

                var loginController = new LoginController(webApiConfig);
                logger.Info("Login into cloud server");
                token = loginController.Login();

                while (token == null && tryLogin < retryCount)
                {
                    logger.Error($"Failed to login, try re-logging, {tryLogin + 1} times");
                    token = loginController.ReLogin();
                    tryLogin += 1;
                }
                // Returning here starts no timers. The process keeps running but does nothing
                // until it is restarted.
                if (token == null)
                {
                    logger.Error("Failed to login, and reach max retry");
                    return;
                }

                // Must be built before GetPharmacyConfigFromCloud, which writes AWSSQSQueue into
                // this object. The access key, secret key and owner account id are stored
                // encrypted and decrypted here.
                sqsConfig = new SQSConfig()
                {
                    URL = DataSettingsManager.AWSHostLink,
                    AccessKeyID = EncryptHelper.DecryptString(DataSettingsManager.AWSAccessKey),
                    SecretAccessKey = EncryptHelper.DecryptString(DataSettingsManager.AWSSecretKey),
                    AWSSQSOwnerAccountId = EncryptHelper.DecryptString(DataSettingsManager.AWSSQSOwnerAccountId),
                };

                GetPharmacyConfigFromCloud();

                // Tells the cloud the service is running before any work starts.
                isSyncing = true;
                UpdateSyncStatus(isSyncing);

                // Each stored row is a JSON SQSReponse keyed by its ScheduleTaskId. SelectBackward
                // reads the rows in descending key order.
                using (var transaction = engine.GetTransaction())
                {
                    var data = transaction.SelectBackward<string, string>("schedule_task", false).ToList();
                    if (data.Any())
                    {
                        foreach (var row in data)
                        {
                            var sqsReponse = JsonConvert.DeserializeObject<SQSReponse>(row.Value);
                            // Each persisted task gets its own endless background loop. The loop
                            // runs ProcessUploadData outside syncTaskGate, logs a run that throws,
                            // then sleeps for the task's Interval. It checks at the top of each
                            // pass whether its key still exists.
                            Task.Factory.StartNew(() =>
                            {
                                while (true)
                                {
                                    using (var tran = engine.GetTransaction())
                                    {
                                        // A deleted key gives a null value, which ends the loop. A
                                        // task whose row is removed therefore stops before its
                                        // next run, once the current sleep finishes.
                                        if (tran.Select<string, string>("schedule_task", sqsReponse.ScheduleTaskId).Value is null)
                                        {
                                            break;
                                        }
                                    }
                                    try
                                    {
                                        ProcessUploadData(sqsReponse);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex.ToString());
                                    }
                                    Thread.Sleep(sqsReponse.Interval);
                                }
                            });
                        }
                    }
                }

                // A zero or negative interval makes the Timer constructor throw, which the outer
                // catch logs. The dispense and status timers would then never start.
                timerInterval = Convert.ToDouble(DataSettingsManager.Upload_Interval);
                timer = new System.Timers.Timer(timerInterval);
                timer.Elapsed += async (sender, e) => await ProcessSQSMessageTask(sender, e);
                timer.Start();

                timer_syncDispenseDataInterval = Convert.ToDouble(DataSettingsManager.Upload_IntervalSyncDispense);

                timer_syncDispenseData = new System.Timers.Timer(timer_syncDispenseDataInterval);
                timer_syncDispenseData.Elapsed += async (sender, e) => await SyncDispenseData(sender, e);
                timer_syncDispenseData.Start();

                // The FredNXT schedule applies only when the configuration loaded and names
                // FredNXTV3. Other dispensing systems never create timer_fredNxt.
                if (pharmacyConfig != null && pharmacyConfig.DispensingSystem == Common.DispensingSystem.FredNXTV3)
                {
                    if (fredConfig.EnableUpload)
                    {
                        // Worked example: SyncInterval 0 or less falls back to 3 hours, and 3 × 60
                        // × 60 × 1000 gives 10,800,000 ms.
                        int syncIntervalHours = fredConfig.SyncInterval > 0 ? fredConfig.SyncInterval : 3;
                        timerFredNxtIntervalMs = syncIntervalHours * 60d * 60d * 1000d;
                        timer_fredNxt = new System.Timers.Timer(timerFredNxtIntervalMs);
                        timer_fredNxt.Elapsed += async (sender, e) => await SyncFredNxtData(false);
                        logger.Info($"[FredNXT] Auto sync enabled. Interval={syncIntervalHours} hour(s). Running first sync now.");
                        // Runs forced, so it skips the one-hour check. Its finally block then
                        // starts timer_fredNxt for the regular schedule.
                        _ = Task.Run(async () => await SyncFredNxtData(true));
                    }
                    else
                    {
                        logger.Info("[FredNXT] Auto sync disabled (FredNXTEnableUpload=false). Emma/other WorkerBee flows unchanged.");
                    }
                }

                double updateSyncStatusInterval = Convert.ToDouble(DataSettingsManager.UpdateSyncStatusInterval);

                syncStatusTimer = new System.Timers.Timer(updateSyncStatusInterval);
                syncStatusTimer.Elapsed += StartSync;
                syncStatusTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the timer for the whole run and, in finally, restarts it with the interval
        /// recomputed from SyncInterval. An early return still leaves the schedule running.
        /// forceRunOnStart skips only the one-hour guard.
        /// </summary>
        private async Task SyncFredNxtData(bool forceRunOnStart)
        {
            if (timer_fredNxt != null)
            {
                timer_fredNxt.Stop();
            }
            try
            {
                if (!fredConfig.EnableUpload)
                {
                    return;
                }

                // If the local database cannot be opened, the run is skipped, but the finally
                // block still re-arms the timer for the next attempt.
                if (!DBConfigService.InitDatabase(false))
                {
                    logger.Error("[FredNXT] Unable to connect to local database. Please check dbconfig.xml");
                    return;
                }

                DateTime? lastCheck = DataSettingsManager.GetFredNXTLastCheck();
                // Example: a last check 40 minutes ago gives TotalHours ≈ 0.67, which is under 1,
                // so a scheduled tick is skipped. The forced start-up run ignores this.
                if (!forceRunOnStart && lastCheck.HasValue && (DateTime.Now - lastCheck.Value).TotalHours < 1)
                {
                    logger.Info("[FredNXT] Skip sync - less than 1 hour since last check");
                    return;
                }

                logger.Info(forceRunOnStart ? "[FredNXT] First sync on service start" : "[FredNXT] Scheduled sync");

                var fredNxtSyncController = new FredNXTSyncController(fredConfig);
                bool completed = await fredNxtSyncController.TryRunAutoSync(lastCheck);
                // The last-check time moves forward only on a completed run. After a failed or
                // partial run, the next tick passes the same lastCheck to TryRunAutoSync again.
                if (completed)
                {
                    DataSettingsManager.SetFredNXTLastCheck(DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                logger.Error("[FredNXT] " + ex.ToString());
            }
            finally
            {
                if (timer_fredNxt != null)
                {
                    int syncIntervalHours = fredConfig.SyncInterval > 0 ? fredConfig.SyncInterval : 3;
                    timerFredNxtIntervalMs = syncIntervalHours * 60d * 60d * 1000d;
                    timer_fredNxt.Interval = timerFredNxtIntervalMs;
                    timer_fredNxt.Start();
                }
            }
        }

        /// <summary>
        /// Performs the timed dispense refresh by building a synthetic "refresh"/"dispense"
        /// command. This is the same shape as a queue message, so DispenseController sees no
        /// difference in its input.
        /// </summary>
        private async Task SyncDispenseData(object sender, ElapsedEventArgs e)
        {
            timer_syncDispenseData.Stop();
            bool lockTaken = false;
            try
            {
                // A zero timeout returns at once. When a queue command holds the gate, this tick
                // is dropped instead of waiting.
                lockTaken = await syncTaskGate.WaitAsync(0);
                if (!lockTaken)
                {
                    logger.Info("Skip scheduled dispense sync because another sync task is running.");
                    return;
                }

                if (pharmacyConfig == null)
                {
                    logger.Info("Skip scheduled dispense sync because the pharmacy configuration is not loaded yet.");
                    return;
                }

                SQSReponse sqsReponse = new SQSReponse()
                {
                    Cmd = "refresh",
                    Target = "dispense"
                };
                DispenseController dspController = new DispenseController(
                    webApiConfig,
                    engine,
                    pharmacyConfig,
                    sqsReponse);
                // Passes isManual false: the timed run is the automatic sync, where the queue path
                // in ProcessUploadData passes isManual true.
                dspController.HandleDispense(false);

                // Deferred-script checks run only when the app setting is true and the dispensing
                // system is FredDispensePlus or FredDispenseFlex.
                if (Common.CommUtils.ToBool(ConfigurationManager.AppSettings["EnableVerifyDeferredScript"]))
                {
                    if (pharmacyConfig.DispensingSystem == Common.DispensingSystem.FredDispensePlus ||
                        pharmacyConfig.DispensingSystem == Common.DispensingSystem.FredDispenseFlex)
                    {
                        await dspController.VerifyDeferredScripts();
                    }
                }

                logger.Info($"Waiting for run schedule task Dispense. Pause for " +
                    $"{TimeSpan.FromMilliseconds(timer_syncDispenseDataInterval).TotalSeconds} seconds");

            }
            catch (Exception ex)
            {
                logger.Error($" {sqsConfig.AWSSQSQueue} Error {ex.Source} - {ex.ToString()}, wait {TimeSpan.FromMilliseconds(timer_syncDispenseDataInterval).TotalSeconds} second and retry.");
            }
            finally
            {
                // Releases only a gate this call acquired. Releasing a skipped tick's gate would
                // push the count past its maximum of 1, and SemaphoreSlim throws in that case.
                if (lockTaken)
                {
                    syncTaskGate.Release();
                }
                timer_syncDispenseData.Start();
            }
        }

        /// <summary>
        /// Polls SQS for one message per tick, holding syncTaskGate for up to a full command. A
        /// pending dispense refresh can delay this tick by up to one minute before it gives up.
        /// </summary>
        private async Task ProcessSQSMessageTask(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            // Unlike SyncDispenseData, this waits up to one minute, so queue commands usually run
            // once a dispense sync finishes.
            var lockTaken = await syncTaskGate.WaitAsync(TimeSpan.FromMinutes(1));
            if (!lockTaken)
            {
                logger.Info("Skip SQS polling tick because sync gate is busy for over 1 minute.");
                timer.Start();
                return;
            }

            try
            {
                if (pharmacyConfig == null)
                {
                    logger.Info("Awaiting recover Pharmacy Configure on AlnoVio Cloud...");
                    // Retries the configuration load each tick until it succeeds. Until then no
                    // queue message is fetched.
                    GetPharmacyConfigFromCloud();
                }

                if (pharmacyConfig != null)
                {
                    // A new Messenger is built each tick, so a queue name changed by a
                    // "sync"/"store" reload takes effect on the next poll.
                    messenger = new Messenger(sqsConfig);
                    var msg = await messenger.FetchMessageFromSQS(true);

                    if (msg != null)
                    {
                        logger.Info($"message fetched {msg}");

                        // Accepts either a JSON object or a JSON string that wraps one. The first
                        // pass yields the inner JSON text and the second maps it onto SQSReponse.
                        SQSReponse sqsReponse = JsonConvert.DeserializeObject<SQSReponse>(JsonConvert.DeserializeObject(msg).ToString());

                        //Apply for Process all Sync Target
                        ProcessUploadData(sqsReponse);

                        // Takes the helper's current token, which a re-login may have replaced.
                        token = AlnoVioCloudHelper.CurrentToken;
                    }
                    else
                    {
                        logger.Info($"Waiting for new msg in SQS. Pause for " +
                            $"{TimeSpan.FromMilliseconds(timerInterval).TotalSeconds} seconds");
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
                syncTaskGate.Release();
                timer.Start();
            }
        }

        /// <summary>
        /// Fetches the configuration from the cloud endpoint. A null reply or an error leaves
        /// pharmacyConfig at its previous value, so callers check it for null rather than catching.
        /// </summary>
        private void GetPharmacyConfigFromCloud()
        {
            try
            {
                string url = $"{webApiConfig.URL}/sqs/api/pharconfigsqs";
                string msg = AlnoVioCloudHelper.GetConfigFromCloud(webApiConfig, url);
                if (msg != null)
                {
                    // Uses the same double deserialization as ProcessSQSMessageTask. The queue
                    // name from the cloud wins, and the local AWSSQSQueue setting is used only
                    // when the cloud sends none.
                    pharmacyConfig = JsonConvert.DeserializeObject<OIPharmacyConfigDTO>(JsonConvert.DeserializeObject(msg).ToString());
                    sqsConfig.AWSSQSQueue = pharmacyConfig.AWSSQSQueueName ??
                        DataSettingsManager.AWSSQSQueue;

                    logger.Info("Pharmacy config fetched succeed!");
                }
                else
                {
                    logger.Info($"Waiting for new msg get pharmacy config in SQS. Pause for " +
                    $"{TimeSpan.FromMilliseconds(timerInterval).TotalSeconds} seconds");

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Routes a command by exact, case-sensitive Target and Cmd matches, so "Dispense" or
        /// "LOAD" match nothing. Unmatched commands are ignored without logging. The branches are
        /// tested in order: a super-admin message is caught before the qscript and dbreeze
        /// branches, so a super-admin "qscript"/"execute" goes to AlnoVioSyncController.
        /// </summary>
        private void ProcessUploadData(SQSReponse sqsReponse)
        {
            if (sqsReponse.Target == "sync" && sqsReponse.Cmd == "store")
            {
                GetPharmacyConfigFromCloud();
            }
            else if (sqsReponse.Target == "dispense" && (sqsReponse.Cmd == "load" ||
                sqsReponse.Cmd == "refresh"))
            {
                // Clearing the "script" collection first makes the dispense run rebuild that cache
                // instead of reusing it.
                if (PayloadRequestsClearScriptCache(sqsReponse.Payload))
                {
                    ClearDBreeze("script");
                }

                DispenseController dispenseController = new DispenseController(
                    webApiConfig,
                    engine,
                    pharmacyConfig,
                    sqsReponse);
                dispenseController.HandleDispense(isManual: true);

            }
            else if (sqsReponse.Target == "dispense" && sqsReponse.Cmd == "uploaddataondemand")
            {
                DispenseController dispenseController = new DispenseController(
                    webApiConfig,
                    engine,
                    pharmacyConfig,
                    sqsReponse);
                dispenseController.UploadDataOnDemand();
            }
            else if (sqsReponse.Target == "desktop" && (sqsReponse.Cmd == "load" ||
              sqsReponse.Cmd == "refresh"))
            {
                AlnoVioSyncController alnoVioSyncController = new AlnoVioSyncController(
                    webApiConfig,
                    engine,
                    pharmacyConfig,
                    sqsReponse,
                    fredConfig);

                alnoVioSyncController.HandleAlnoVioSync();
            }
            else if (sqsReponse.Target == "programinfo" && sqsReponse.Cmd == "uploadlog")
            {
                UploadLogFileToAWSS3();
            }
            else if (sqsReponse.IsSuperAdmin)
            {
                AlnoVioSyncController alnoVioSyncController = new AlnoVioSyncController(
                        webApiConfig,
                        engine,
                        pharmacyConfig,
                        sqsReponse,
                        fredConfig);
                alnoVioSyncController.HandleAlnoVioSync();
            }
            else if (sqsReponse.Target == "qscript" && sqsReponse.Cmd == "execute")
            {
                // Old logs are cleared first so the upload holds only this run. The finally block
                // uploads them even when ProcessQScript throws, and the exception still reaches
                // the caller.
                QScriptLogHelper.ClearQScriptLogs();
                QScriptController qScriptController = new QScriptController(
                        pharmacyConfig,
                        webApiConfig,
                        sqsReponse);

                try
                {
                    qScriptController.ProcessQScript();
                }
                finally
                {
                    QScriptLogHelper.UploadQScriptLogsToS3(pharmacyConfig);
                }
            }
            else if (sqsReponse.Target == "dbreeze" && sqsReponse.Cmd == "clear")
            {
                // A missing or empty Table defaults to the "script" collection.
                string collectionName = string.IsNullOrEmpty(sqsReponse.Table)
                    ? "script"
                    : sqsReponse.Table;
                ClearDBreeze(collectionName);
            }
        }

        /// <summary>
        /// Disposes the FredNXT timer, stops the polling, dispense and status timers, reports the
        /// service as no longer syncing and deletes the service-name file. If OnStart failed early,
        /// UpdateSyncStatus logs its own error instead of throwing.
        /// </summary>
        public void OnStop()
        {
            if (timer_fredNxt != null)
            {
                timer_fredNxt.Stop();
                timer_fredNxt.Dispose();
                timer_fredNxt = null;
            }
            timer?.Stop();
            timer_syncDispenseData?.Stop();
            syncStatusTimer?.Stop();
            isSyncing = false;
            UpdateSyncStatus(isSyncing);
            RemoveServiceName();
            logger.Info("All Task has been stoped");
        }

        public void UploadLogFileToAWSS3()
        {
            // The timestamp makes each archive name distinct per second. The zip is written beside
            // the executable rather than inside logs, so it is not part of the folder being
            // compressed.
            var zipName = "alnoVioSync_" + DateTime.Now.ToString("ddMMyyyyTHHmmss") + ".zip";
            string path = Path.GetDirectoryName(Application.ExecutablePath);
            string zipPath = Path.Combine(path, zipName);
            // With includeBaseDirectory false, the log files sit at the root of the archive.
            ZipFile.CreateFromDirectory(path + "/logs/", zipPath, CompressionLevel.Optimal, false);
            S3Helper.UploadReportToS3(File.OpenRead(zipPath), zipName, "zip");
            File.Delete(zipPath);
        }

        private void UpdateSyncStatus(bool isSynced)
        {
            try
            {
                string version = DataSettingsManager.BuildVersion;
                // bool interpolates as "True" or "False", so the query reads IsSynced=True or
                // IsSynced=False, followed by the build version.
                string syncStatusURL = $"{webApiConfig.URL}/api/pharmacies/sync-status?IsSynced={isSynced}&Version={version}";
                logger.Info("Updating sync status : " + syncStatusURL);
                AlnoVioCloudHelper.UpdateSyncStatus(webApiConfig, syncStatusURL);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Resends the current isSyncing value, stopping the timer during the call so slow requests
        /// do not stack.
        /// </summary>
        private void StartSync(object sender, ElapsedEventArgs e)
        {
            syncStatusTimer.Stop();
            try
            {
                UpdateSyncStatus(isSyncing);
            }
            catch (Exception ex)
            {
                logger.Error("Start Syncing Error: " + ex.Message);
            }
            finally
            {
                syncStatusTimer.Start();
            }
        }

        /// <summary>
        /// Looks up the Windows service whose ProcessId is this process and returns its name. When
        /// the process is not running as a service, no row matches and an empty string is returned.
        /// </summary>
        private string GetServiceName()
        {
            int myId = Process.GetCurrentProcess().Id;
            string query = "SELECT * FROM Win32_Service where ProcessId = " + myId;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            foreach (ManagementObject queryObj in searcher.Get())
            {
                return queryObj["Name"].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Overwrites the file named by ServiceFileName in the startup folder on each start. An
        /// empty name is written when GetServiceName finds no service.
        /// </summary>
        private void WriteServiceName()
        {
            string fileName = ConfigurationManager.AppSettings["ServiceFileName"];
            string filePath = Path.Combine(Application.StartupPath, fileName);
            string serviceName = GetServiceName();

            File.WriteAllText(filePath, serviceName);
        }

        private void RemoveServiceName()
        {
            string fileName = ConfigurationManager.AppSettings["ServiceFileName"];
            string filePath = Path.Combine(Application.StartupPath, fileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Scans all entries, matching the key case-insensitively and the trimmed value against
        /// "true". Example: "ClearDBreeze" = " TRUE " returns true, while "clearDbreeze" = "yes" is
        /// passed over. With duplicate keys, any true value wins. A null payload or null value
        /// counts as false.
        /// </summary>
        private static bool PayloadRequestsClearScriptCache(IEnumerable<KeyValuePair<string, string>> payload)
        {
            if (payload == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, string> item in payload)
            {
                if (!string.Equals(item.Key, "clearDbreeze", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals((item.Value ?? string.Empty).Trim(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every key in the named collection. Failures are logged, not thrown, so a
        /// dispense command that requested the clear still runs afterwards.
        /// </summary>
        private void ClearDBreeze(string collectionName)
        {
            try
            {
                using (Transaction transaction = engine.GetTransaction())
                {
                    transaction.RemoveAllKeys(collectionName, true);
                }

                logger.Info("DBreeze cache cleared for collection: {0}", collectionName);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
    }
}
