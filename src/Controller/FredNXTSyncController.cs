/*
 * Mirrors facilities, patients, prescribers and dispensed scripts from a remote dispensing API
 * into local tables, then builds script-tracking and repeats-left records for local patients. A
 * run enters at StartSync, either directly or through TryRunAutoSync, which uses a static flag
 * under a lock so only one background run is active at a time. StartSync walks each facility and
 * then each of its patients, and for each patient may sync the preferred doctor, the patient
 * record and the scripts. Every script goes through UpsertScript, which replaces the mirrored
 * rows, updates tracking through UpdateScriptTracking and its status helpers, and makes sure a
 * local drug exists. Per-run state lives in instance fields that StartSync resets on each call:
 * the doctor ids and drug codes already handled, and the counters. The API wrappers log failures
 * and return empty or null results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using Common.Helper;
using dispenseFredNXTService;
using dispenseFredNXTService.Models;
using ObvoVo.Models;
using ObvoVo.SQSMessage;
using NLog;
using PractiPakPlus.Data.DomainModels;
using PractiPakPlus.DatabaseModels;
using PractiPakPlus.Tools;

namespace ObvoVo.Controller
{
    /// <summary>
    /// Sync service controller for FredNXT
    /// </summary>
    public class FredNXTSyncController
    {
        /// <summary>
        /// Static, so every instance writes to the same named logger; RaiseMessage and RaiseDetail
        /// add a fixed prefix to each message.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("AlnovioSync");
        /// <summary>
        /// Static lock object that guards _isBackgroundRunning, so the check and the set in
        /// TryRunAutoSync happen as one step for all instances and threads.
        /// </summary>
        private static readonly object _syncLock = new object();

        /// <summary>
        /// The constructor copies the connection settings below from the config, and every manager
        /// call receives them.
        /// </summary>
        private string apiURL;
        private string accessKey;
        private string subscriptionKey;
        private FredNXTConfig fredConfig;
        /// <summary>
        /// Decides which access key the constructor keeps, and is passed on to every manager call.
        /// </summary>
        private bool isFredApiKey;
        //To keep track of already synced Doctors to avoid syncing again
        private HashSet<long> syncedDoctorIds = new HashSet<long>();
        /// <summary>
        /// Drug codes already checked during the current run, so EnsureDrugExists looks up each
        /// code at most once per run; StartSync clears the set.
        /// </summary>
        private HashSet<string> checkedDrugCodes = new HashSet<string>();

        /// <summary>
        /// Counters for the end-of-run summary; StartSync resets them. scriptsSynced grows on every
        /// UpsertScript call, so a script fetched by both the date pass and the patient pass is
        /// counted twice.
        /// </summary>
        private int facilitiesSynced;
        private int patientsSynced;
        private int scriptsSynced;
        /// <summary>
        /// Static, so the flag covers every controller instance. Only TryRunAutoSync sets and
        /// clears it.
        /// </summary>
        private static bool _isBackgroundRunning;
        /// <summary>
        /// Read-only view that lets callers see whether an automatic run is in progress; direct
        /// StartSync calls do not change it.
        /// </summary>
        public static bool IsBackgroundRunning
        {
            get { return _isBackgroundRunning; }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public FredNXTSyncController(FredNXTConfig config)
        {
            // A config is required because every setting below is read from it.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            fredConfig = config;
            apiURL = config.URL;
            subscriptionKey = config.SubscriptionKey;
            isFredApiKey = config.IsFredApiKey;

            // Key choice: with IsFredApiKey true and FredAccessKey non-empty, FredAccessKey is
            // used. In every other case, including IsFredApiKey true with an empty FredAccessKey,
            // AccessKey is used.
            if (isFredApiKey && !string.IsNullOrEmpty(config.FredAccessKey))
            {
                accessKey = config.FredAccessKey;
                return;
            }

            accessKey = config.AccessKey;
        }

        /// <summary>
        /// Output the log message that may or may be shown on the UI as well
        /// </summary>
        /// <param name="message"></param>
        private void RaiseMessage(string message)
        {
            // Info level, used for progress and error summaries.
            logger.Info("[FredNXT] " + message);
        }
        /// <summary>
        /// Output more detailed log which shows only in the log file
        /// </summary>
        /// <param name="message"></param>
        private void RaiseDetail(string message)
        {
            // Debug level, used for per-patient and per-script detail.
            logger.Debug("[FredNXT] " + message);
        }

        /// <summary>
        /// Background syncing the latest dispensing
        /// </summary>
        /// <param name="lastCheck">The date we should look for</param>
        /// <returns></returns>
        public async Task<bool> TryRunAutoSync(DateTime? lastCheck)
        {
            // The check and the set share one lock, so two concurrent callers cannot both pass.
            // The flag, not the lock, covers the awaited work, because C# does not allow await
            // inside a lock block.
            lock (_syncLock)
            {
                if (_isBackgroundRunning)
                {
                    RaiseMessage("There is a background FredNXT process running, please wait");
                    // A second caller returns false at once and no sync is started.
                    return false;
                }

                _isBackgroundRunning = true;
            }
            try
            {
                // Default window is one year back up to now, unless the config enables and
                // supplies its own bounds.
                DateTime dateFrom = DateTime.Now.AddYears(-1);
                DateTime dateTo = DateTime.Now;
                if (fredConfig.UseFromDate)
                {
                    // A bound is replaced only when both its Use flag is set and its date has a
                    // value; a set flag with a null date keeps the default.
                    if (fredConfig.FromDate.HasValue)
                        dateFrom = fredConfig.FromDate.Value;
                }
                if (fredConfig.UseToDate)
                {
                    if (fredConfig.ToDate.HasValue)
                        dateTo = fredConfig.ToDate.Value;
                }
                // Automatic runs turn on all three item kinds, although IsAuto alone already makes
                // StartSync process doctors, patients and scripts.
                SyncOptions options = new SyncOptions
                {
                    SyncFromDate = dateFrom,
                    SyncToDate = dateTo,
                    IsAuto = true,
                    IsSyncPatient = true,
                    IsSyncDoctor = true,
                    IsSyncDrug = true
                };
                // Passing null facilities makes StartSync fetch all matching facilities. An
                // exception from StartSync passes through after the finally block, so true is
                // returned only when the run finishes.
                await StartSync(null, null, options, lastCheck);
                return true;
            }
            finally
            {
                // Runs on success and on exception alike, so a failed run does not leave the flag
                // set and block later runs.
                lock (_syncLock)
                {
                    _isBackgroundRunning = false;
                }
            }
        }

        /// <summary>
        /// Start syncing:
        /// - Facility -> Patient -> Scripts
        /// - Also save Doctor to dbLocal
        /// </summary>
        /// <param name="fredFacs">List of facilities, if null or empty, sync all</param>
        /// <param name="selectedPat">selected patient</param>
        /// <param name="options"></param>
        /// <param name="lastCheck">Auto-sync from</param>
        /// <returns></returns>
        public async Task StartSync(List<FredNXTFacility> fredFacs, FredNXTPatient selectedPat, SyncOptions options, DateTime? lastCheck)
        {
            // Resets the per-run sets and counters, so doctors and drugs are rechecked on each run
            // and the summary covers only this run.
            RaiseMessage("Start sync ...");
            syncedDoctorIds.Clear();
            checkedDrugCodes.Clear();
            facilitiesSynced = 0;
            patientsSynced = 0;
            scriptsSynced = 0;
            Stopwatch watch = Stopwatch.StartNew();

            // Automatic runs keep the caller's lastCheck, and DateTime.MinValue is turned into
            // null (no previous run). Manual runs instead use SyncFromDate as lastCheck, or null
            // when it is unset. This value is then passed to the doctor and patient queries.
            if (options.IsAuto)
            {
                if (lastCheck == DateTime.MinValue)
                    lastCheck = null;
            }
            else
            {
                if (options.SyncFromDate != null)
                {
                    lastCheck = options.SyncFromDate.Value;
                }
                else
                {
                    lastCheck = null;
                }
            }

            try
            {
                if (!options.IsAuto)
                {
                    // A manual run with all three item flags off stops here; the finally block
                    // still logs a summary with zero counts.
                    if (!options.IsSyncPatient && !options.IsSyncDoctor && !options.IsSyncDrug)
                    {
                        RaiseMessage("Please select at least one item to sync");
                        return;
                    }
                }

                // A null or empty list means all facilities, limited by GetAllFacilities to those
                // with a local dispense-code match.
                if (fredFacs == null || fredFacs.Count == 0)
                    fredFacs = await GetAllFacilities();

                // A numeric SpecificFac narrows the run to that facility id. A non-numeric value
                // is ignored, and an id that is not in the list leaves nothing to sync.
                if (!string.IsNullOrEmpty(fredConfig.SpecificFac))
                {
                    if (long.TryParse(fredConfig.SpecificFac, out var specificFacId))
                    {
                        fredFacs = fredFacs.Where(x => x.Id == specificFacId).ToList();
                    }
                }

                // One database context serves the whole run and is disposed at the end; the
                // connection string is built from the application startup path.
                using (var db = new PppModel(CommUtils.GetSQLConnectionString(Application.StartupPath)))
                {
                    // FIRST: Sync drugs from scripts dispensed on the last check date (if last sync exists)
                    // This ensures we have all drugs before syncing patients/doctors
                    if (lastCheck != null && options.IsAuto)
                    {
                        // The window runs from lastCheck to exactly one day later, with no
                        // alignment to midnight; lastCheck at 08:30 covers 08:30 to 08:30 the next
                        // day. Failures here are not caught per facility, so they reach the outer
                        // catch and end the run.
                        await SyncDrugAutoByDate(db, Convert.ToDateTime(lastCheck));
                    }

                    // Looked up first for each patient's preferred prescriber; only ids missing
                    // from this list cost a separate API call.
                    List<FredNXTPrescriber> fredDoctorList = await GetAllDoctors(lastCheck); //Get once to reduce calls
                    foreach (FredNXTFacility fredFac in fredFacs)
                    {
                        //Put this in try-catch because even if one fails, it will still go through others
                        try
                        {
                            RaiseMessage($"Syncing facility: {fredFac.Name}");
                            // A facility is synced only when a local FACILITY row has
                            // DISPENSE_CODE equal to its FastCode. Skipped facilities are not
                            // counted.
                            if (db.FACILITies.Where(x => x.DISPENSE_CODE == fredFac.FastCode).FirstOrDefault() == null)
                            {
                                RaiseMessage($"Can't find facility: {fredFac.Name} with dispense code: {fredFac.FastCode}");
                                continue;
                            }

                            // The facility mirror is replaced before its patients are processed,
                            // and it is saved right away.
                            SyncFacility(db, fredFac);

                            //Sync FredNXT Patients
                            List<FredNXTPatient> fredPatList = new List<FredNXTPatient>();
                            // The selected patient replaces the fetched list only for the facility
                            // it belongs to; any other facility in the run still syncs its full
                            // patient list.
                            if (selectedPat != null && selectedPat.FacililityId == fredFac.Id)
                            {
                                fredPatList.Add(selectedPat);
                            }
                            else
                            {
                                fredPatList = await GetFredNXTPatients(fredFac, lastCheck);
                            }

                            // A numeric SpecificPat narrows the patient list, and this includes
                            // the single selected patient, which is dropped if its id differs.
                            if (!string.IsNullOrEmpty(fredConfig.SpecificPat))
                            {
                                if (long.TryParse(fredConfig.SpecificPat, out var specificPatId))
                                {
                                    fredPatList = fredPatList.Where(x => x.Id == specificPatId).ToList();
                                }
                            }

                            foreach (FredNXTPatient fredPat in fredPatList)
                            {
                                // A separate try for each patient, so one failing patient is
                                // logged and the loop goes on to the next.
                                try
                                {
                                    // Automatic runs always do every step; manual runs do only the
                                    // steps whose option flags are set.
                                    if (options.IsAuto || options.IsSyncDoctor)
                                    {
                                        // An id of zero or less means no preferred prescriber. The
                                        // set stops the same doctor from being synced again for
                                        // later patients in this run.
                                        if (fredPat.PreferredPrescriberId > 0 && !syncedDoctorIds.Contains(fredPat.PreferredPrescriberId))
                                        {
                                            RaiseDetail($"Syncing patient {fredPat.PatientFullName}'s doctor");
                                            FredNXTPrescriber fredDoctor = fredDoctorList.Where(x => x.Id == fredPat.PreferredPrescriberId).FirstOrDefault();
                                            if (fredDoctor == null)
                                                fredDoctor = await GetFredNXTDoctor(fredPat.PreferredPrescriberId);
                                            if (fredDoctor != null)
                                                SyncDoctor(db, fredDoctor);
                                            // The id is recorded even when no doctor came back, so
                                            // a missing doctor is not requested again for other
                                            // patients in this run.
                                            syncedDoctorIds.Add(fredPat.PreferredPrescriberId);
                                        }
                                    }

                                    if (options.IsAuto || options.IsSyncPatient)
                                    {
                                        RaiseDetail($"Syncing patient {fredPat.PatientFullName}");
                                        // Replaces the patient mirror row and saves it at once,
                                        // before that patient's scripts are fetched.
                                        SyncPatient(db, fredPat);
                                    }

                                    if (options.IsAuto || options.IsSyncDrug)
                                    {
                                        RaiseDetail($"Syncing patient {fredPat.PatientFullName}'s scripts");
                                        // Fetches and upserts this patient's scripts over a window
                                        // that SyncDrug works out from the options and lastCheck.
                                        await SyncDrug(db, fredPat, options, lastCheck);
                                    }

                                    // Counted only when every enabled step for the patient
                                    // finished without an exception.
                                    patientsSynced++;
                                    RaiseDetail($"Finished sync patient: {fredPat.PatientFullName}");
                                }
                                catch (Exception e)
                                {
                                    RaiseMessage($"Patient {fredPat.PatientFullName} has an error, check the log file for more information.");
                                    logger.Log(LogLevel.Error, e.ToString());
                                }
                            }

                            // Counted even when some of its patients failed, because patient
                            // errors are caught inside the loop.
                            facilitiesSynced++;
                            RaiseMessage($"Finished sync facility: {fredFac.Name}");
                        }
                        catch (Exception e)
                        {
                            RaiseMessage($"Facility {fredFac.Name} has an error, check the log file for more information.");
                            logger.Log(LogLevel.Error, e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-facility catches end up here, such as a failed date-based
                // drug pass or a failed database connection. They are logged as Fatal and
                // rethrown.
                RaiseMessage("An error occurred, please check the log file for more information");
                logger.Log(LogLevel.Fatal, e.ToString());
                throw;
            }
            finally
            {
                watch.Stop();
                // Printed on every exit path. The "0.#" format gives one optional decimal, so
                // 12.34 seconds shows as 12.3s and 5.0 as 5s.
                RaiseMessage($"End sync. Facilities={facilitiesSynced}, Patients={patientsSynced}, Scripts={scriptsSynced}, Duration={watch.Elapsed.TotalSeconds.ToString("0.#")}s");
            }
        }

        /// <summary>
        /// Replace by delete then add, saved right away. No fields are merged, so the local row
        /// always equals the latest remote snapshot with the same Id. SyncPatient and SyncDoctor
        /// follow the same pattern.
        /// </summary>
        private void SyncFacility(PppModel db, FredNXTFacility fredFac)
        {
            FREDNXT_FACILITY entity = db.FREDNXT_FACILITYs.Where(x => x.Id == fredFac.Id).FirstOrDefault();
            if (entity != null)
            {
                db.FREDNXT_FACILITYs.Remove(entity);
            }

            db.FREDNXT_FACILITYs.Add(MapFacility(fredFac));
            db.SaveChanges();
        }

        private void SyncPatient(PppModel db, FredNXTPatient fredPat)
        {
            FREDNXT_PATIENT entity = db.FREDNXT_PATIENTs.Where(x => x.Id == fredPat.Id).FirstOrDefault();
            if (entity != null)
            {
                db.FREDNXT_PATIENTs.Remove(entity);
            }

            db.FREDNXT_PATIENTs.Add(MapPatient(fredPat));
            db.SaveChanges();
        }

        private void SyncDoctor(PppModel db, FredNXTPrescriber fredDoctor)
        {
            FREDNXT_DOCTOR entity = db.FREDNXT_DOCTORs.Where(x => x.Id == fredDoctor.Id).FirstOrDefault();
            if (entity != null)
            {
                db.FREDNXT_DOCTORs.Remove(entity);
            }

            db.FREDNXT_DOCTORs.Add(MapDoctor(fredDoctor));
            db.SaveChanges();
        }

        private async Task SyncDrug(PppModel db, FredNXTPatient fredPat, SyncOptions options, DateTime? lastCheck)
        {
            // The window is chosen per mode. Manual runs use the option dates where set and
            // default to one year back up to now.
            DateTime dateFrom = DateTime.Now.AddYears(-1);
            DateTime dateTo = DateTime.Now;

            if (options.IsAuto == false)
            {
                if (options.SyncFromDate != null)
                {
                    dateFrom = options.SyncFromDate.Value;
                }
                if (options.SyncToDate != null)
                {
                    dateTo = options.SyncToDate.Value;
                }
            }
            else
            {
                //Setting date to tommorow is to catch those items timezone not right
                //since dateFrom & dateTo is automatic, the UI can't be set to access this
                dateTo = DateTime.Now.AddDays(1);

                // With a previous run, automatic syncs look back one calendar month instead of one
                // year. For example, lastCheck set yields roughly the last month up to tomorrow,
                // and a first run yields the last year up to tomorrow.
                if (lastCheck != null)
                {
                    dateFrom = DateTime.Now.AddMonths(-1);
                }
            }

            // The wrapper returns an empty list on API failure, so a failed fetch changes nothing
            // for this patient.
            List<FredNXTDispenseScript> fredScriptList = await GetScriptsByPatient(fredPat.Id, dateFrom, dateTo);
            if (fredScriptList.Any())
            {
                foreach (FredNXTDispenseScript fredScript in fredScriptList)
                {
                    UpsertScript(db, fredScript);
                }

                // A single save commits all the mirrored script removals and additions; tracking,
                // repeats-left and drug records are saved separately through SmartSave inside
                // UpsertScript.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Sync drugs automatically by date
        ///
        /// From Dispense Plus:
        ///
        /// In DP, as we don't have Date From and Date To, so we have to always sync Drugs after syncing Patients&Item profiles
        /// - Sync Drugs masterlist by Last Sync (but also check drugs owing)
        /// - Sync Drugs from Patient's scripts
        ///
        /// But with FredNXT, we already have Date From and Date To, so we just check Drug by Date
        /// </summary>
        /// <param name="db"></param>
        /// <param name="lastCheck"></param>
        private async Task SyncDrugAutoByDate(PppModel db, DateTime lastCheck)
        {
            // Covers the 24 hours that start at lastCheck; for example, lastCheck at 14:00 fetches
            // scripts dispensed up to 14:00 the next day.
            DateTime dateFrom = lastCheck;
            DateTime dateTo = lastCheck.AddDays(1);
            // Calls the manager directly rather than through a catching wrapper, so an API error
            // propagates to StartSync's outer handler.
            List<FredNXTDispenseScript> fredScriptList = await FredNXTScriptManager.GetScriptsByDate(apiURL, accessKey, subscriptionKey, dateFrom, dateTo, isFredApiKey);
            if (fredScriptList.Any())
            {
                foreach (FredNXTDispenseScript fredScript in fredScriptList)
                {
                    UpsertScript(db, fredScript);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Every mirrored row with the same ScriptNumber is queued for removal and one new row is
        /// added, so each script number keeps only the latest copy after the caller saves. The
        /// removal and the add are not saved here; SyncDrug or SyncDrugAutoByDate saves after the
        /// loop.
        /// </summary>
        private void UpsertScript(PppModel db, FredNXTDispenseScript fredScript)
        {
            //Remove the outdated ones
            List<FREDNXT_SCRIPT> entities = db.FREDNXT_SCRIPTs.Where(x => x.ScriptNumber == fredScript.ScriptNumber).ToList();
            if (entities.Count > 0)
            {
                db.FREDNXT_SCRIPTs.RemoveRange(entities);
            }

            FREDNXT_SCRIPT entity = MapScript(fredScript);
            db.FREDNXT_SCRIPTs.Add(entity);

            // Tracking needs both the mapped entity, for patient id, script number and repeats,
            // and the raw API object, for status, owing flag, quantity and drug code.
            UpdateScriptTracking(db, entity, fredScript);
            EnsureDrugExists(fredScript);

            scriptsSynced++;
            RaiseDetail($"Scripts with script number {fredScript.ScriptNumber} of {fredScript.PatientName} are imported / updated.");
        }

        private void EnsureDrugExists(FredNXTDispenseScript scriptDispense)
        {
            // Codes already checked this run return at once, whether the drug was found or created
            // the first time.
            if (checkedDrugCodes.Contains(scriptDispense.DrugCode))
            {
                return;
            }

            // A missing code creates a minimal drug record from the script's description,
            // directions, prescriber type and generic ingredient.
            if (Drug.FindByCode2(scriptDispense.DrugCode) == null)
            {
                Drug drug = new Drug()
                {
                    Code = scriptDispense.DrugCode,
                    Name = scriptDispense.Description,
                    Description = scriptDispense.Description,
                    Direction = scriptDispense.DirectionsFull,
                    Type = scriptDispense.PrescriberType,
                    Genname = scriptDispense.GenericIngredient
                };

                // Saved through the domain model's SmartSave, separately from the db context and
                // its SaveChanges.
                drug.SmartSave();
            }

            // Added whether the drug existed or was just created, so neither case is looked up
            // again in this run.
            checkedDrugCodes.Add(scriptDispense.DrugCode);
        }

        /// <summary>
        /// Insert/Update a Patient's script into ScriptTracking table.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="script"></param>
        /// <param name="fredScript"></param>
        public void UpdateScriptTracking(PppModel db, FREDNXT_SCRIPT script, FredNXTDispenseScript fredScript)
        {
            // Find patient using patient repo
            Patient patient = Patient.FindByFredPatientId(script.PatientId);
            if (patient == null)
            {
                // If patient not found, do nothing
                // Patient must exist first (from patient sync)
                return;
            }

            // INSERT or UPDATE ScriptTracking
            ScriptTracking[] scriptTrackings = ScriptTracking.FindByPatientScript(patient.Id, script.ScriptNumber);
            // When trackings already exist for this patient and script number, only the first
            // returned one is updated.
            if (scriptTrackings.Length > 0)
            {
                UpdateExistingTracking(scriptTrackings[0], script, fredScript);
            }
            else if (!TryCreateTracking(patient, script, fredScript))
            {
                // A skipped creation returns before the repeats-left update, so scripts that are
                // skipped leave repeats-left untouched.
                return;
            }

            //Update Repeats Left
            UpdateRepeatsLeft(db, patient, script, fredScript);
        }

        /// <summary>
        /// Starts from the mapped dispense status. Cancelled and deferred statuses have their own
        /// handlers; any other status changes quantities only while the tracking is not already
        /// Cancelled or Ceased.
        /// </summary>
        private void UpdateExistingTracking(ScriptTracking s, FREDNXT_SCRIPT script, FredNXTDispenseScript fredScript)
        {
            bool needChange = false;
            string scriptStatus = ConvertStatusTracking.GetStatus(fredScript.ScriptStatus);
            if (scriptStatus == DispenseSystemStatus.Cancelled)
            {
                needChange = ApplyCancelledStatus(s, script, fredScript);
            }
            else if (scriptStatus == DispenseSystemStatus.ScriptDeferred)
            {
                needChange = ApplyDeferredStatus(s, fredScript);
            }
            else
            {
                if (s.Status != ScriptTrackingStatus.Cancelled && s.Status != ScriptTrackingStatus.Ceased)
                {
                    needChange = ApplyQuantityChange(s, fredScript);
                }
            }
            #region Similar Fields

            // The shared fields below are assigned on every call but saved only when some check
            // sets needChange, so a change to only the date, repeats or dispense status is not
            // saved on its own.
            s.DateDispensed = script.DispenseDate;
            s.MaxDispense = Convert.ToInt32(script.Repeats);
            s.DispenseNum = script.RepeatNumber;
            // An owing script takes ScriptOwing whatever its mapped status, and this overrides any
            // DispenseStatus that the status handlers set above.
            s.DispenseStatus = fredScript.IsOwing ? DispenseSystemStatus.ScriptOwing :
                                               ConvertStatusTracking.GetStatus(fredScript.ScriptStatus);
            // A changed drug code always causes a save, so a substituted drug reaches the tracking
            // record.
            if (s.DrugCode != fredScript.DrugCode)
            {
                s.DrugCode = fredScript.DrugCode;
                needChange = true;
            }
            // Directions are compared after formatting, so the same raw text produces no save;
            // empty directions leave the stored Dir as it is.
            if (!string.IsNullOrEmpty(script.DirectionsFull))
            {
                var dirFormatted = FormatDirections(script.DirectionsFull);
                logger.Debug("dirFormatted {0}", dirFormatted);
                logger.Debug("s.Dir {0}", s.Dir);
                if (s.Dir != dirFormatted)
                {
                    s.Dir = dirFormatted;
                    needChange = true;
                    logger.Debug("needChange {0}", needChange.ToString());
                }
            }

            #endregion

            if (needChange)
            {
                // DateModified changes only together with a save.
                s.DateModified = DateTime.Now;
                s.SmartSave();
            }
        }

        /// <summary>
        /// Moves a tracking record to a cancelled state based on its current status, and returns
        /// true when it changed anything. A record that is already Cancelled, or Ceased with any
        /// other OldStatus, returns false.
        /// </summary>
        private bool ApplyCancelledStatus(ScriptTracking s, FREDNXT_SCRIPT script, FredNXTDispenseScript fredScript)
        {
            //Check if this script has imported to this POS
            if (s.Status == ScriptTrackingStatus.New)
            {
                // New tracking: a script with import history becomes Cancelled and keeps the
                // remote quantity as NewQuantity. Without history it becomes Ceased, with Quantity
                // replaced and NewQuantity reset to 0.
                if (VPB_History.HasScriptImported(Utils.ToZ(script.ScriptNumber)))
                {
                    s.Status = ScriptTrackingStatus.Cancelled;
                    s.NewQuantity = fredScript.Quantity;
                }
                else
                {
                    s.Status = ScriptTrackingStatus.Ceased; //Not previously exist in POS
                    s.Quantity = fredScript.Quantity;
                    s.NewQuantity = 0;
                }

                // Owing overrides both branches above, so a new owing script always ends up Ceased
                // with a Cancelled dispense status.
                if (fredScript.IsOwing)
                {
                    s.DispenseStatus = DispenseSystemStatus.Cancelled;
                    s.Status = ScriptTrackingStatus.Ceased;
                }

                return true;
            }

            // Active or QuantityChanged always become Cancelled, with the remote quantity kept as
            // NewQuantity; owing changes only the dispense status and only from Active.
            if (s.Status == ScriptTrackingStatus.Active || s.Status == ScriptTrackingStatus.QuantityChanged)
            {
                if (fredScript.IsOwing && s.Status == ScriptTrackingStatus.Active)
                {
                    s.DispenseStatus = DispenseSystemStatus.Cancelled;
                    s.Status = ScriptTrackingStatus.Cancelled;
                }
                else
                {
                    s.Status = ScriptTrackingStatus.Cancelled;
                }

                s.NewQuantity = fredScript.Quantity;
                return true;
            }

            // A Ceased record keeps its Status; only OldStatus is moved to Cancelled or Ceased, by
            // the same import-history rule used for New records.
            if (s.Status == ScriptTrackingStatus.Ceased)
            {
                if (s.OldStatus == ScriptTrackingStatus.New)
                {
                    if (VPB_History.HasScriptImported(Utils.ToZ(script.ScriptNumber)))
                    {
                        s.OldStatus = ScriptTrackingStatus.Cancelled;
                        s.NewQuantity = fredScript.Quantity;
                    }
                    else
                    {
                        s.OldStatus = ScriptTrackingStatus.Ceased; //Not previously exist in POS
                        s.Quantity = fredScript.Quantity;
                        s.NewQuantity = 0;
                    }
                    return true;
                }
                else if (s.OldStatus == ScriptTrackingStatus.Active || s.OldStatus == ScriptTrackingStatus.QuantityChanged)
                {
                    s.OldStatus = ScriptTrackingStatus.Cancelled;
                    s.NewQuantity = fredScript.Quantity;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handles a deferred remote status without ever setting a Deferred tracking status. It
        /// always returns true, so the caller saves even when nothing here changed.
        /// </summary>
        private bool ApplyDeferredStatus(ScriptTracking s, FredNXTDispenseScript fredScript)
        {
            //FredNXT has many dup scripts, 1-number, quantity is 0 because it's new script
            //this causes ZDeferredScripts is wrong that it shows 0 quantity
            //previously when there are many dups scripts, the first one is deferred, then it's changed to active
            if (s.Status == ScriptTrackingStatus.New)
            {
                s.Quantity = fredScript.Quantity;
                s.NewQuantity = 0;
            }
            else if (s.Status == ScriptTrackingStatus.Active
                || s.Status == ScriptTrackingStatus.QuantityChanged)
            {
                //In Fred, there are many, eg 1, 1-2,..., 1-9 scripts, all with same StartingNumber (1), 
                //so the status is not set to Deferred here to prevent treating them as 1->2, 1->3, 1->4 ...
                s.NewQuantity = fredScript.Quantity;
            }
            return true;
        }

        /// <summary>
        /// Records a quantity change only when the remote quantity differs from both Quantity and
        /// the pending NewQuantity, so seeing the same change again saves nothing.
        /// </summary>
        private bool ApplyQuantityChange(ScriptTracking s, FredNXTDispenseScript fredScript)
        {
            //Quantity changed but not yet cancelled
            if (fredScript.Quantity != s.Quantity
                && s.NewQuantity != fredScript.Quantity)
            {
                // For example, Quantity 28 with remote 56: a New record just becomes Quantity 56;
                // any other status keeps 28, sets NewQuantity 56 and becomes QuantityChanged, and
                // a second 56 is ignored.
                if (s.Status == ScriptTrackingStatus.New)
                {
                    s.Quantity = fredScript.Quantity;
                    s.NewQuantity = 0;
                }
                else
                {
                    s.NewQuantity = fredScript.Quantity;
                    s.Status = ScriptTrackingStatus.QuantityChanged;

                    logger.Info("Status = ScriptTrackingStatus.QuantityChangedQuanty : " + s.Quantity + " New quantity: " + s.NewQuantity);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Create new tracking if appropriate. Returns false if should skip.
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="script"></param>
        /// <param name="fredScript"></param>
        /// <returns>True if tracking was created, false if skipped</returns>
        private bool TryCreateTracking(Patient patient, FREDNXT_SCRIPT script, FredNXTDispenseScript fredScript)
        {
            // One case not to add tracking is when the script comes in as Cancelled but no imported Z record
            // In that case we really don't need this script
            bool shouldSkip = ConvertStatusTracking.GetStatus(fredScript.ScriptStatus) == DispenseSystemStatus.Cancelled &&
                              !VPB_History.HasScriptImported(Utils.ToZ(script.ScriptNumber));

            // Cancelled scripts with no import history are skipped, so they never get a tracking
            // record.
            if (shouldSkip) return false;
            // Also skipped when the import history already has this script number on this dispense
            // date.
            if (VPB_History.HasScriptImported(Utils.ToZ(script.ScriptNumber), script.DispenseDate)) return false;

            // New records start in status New, with the mirrored script's quantity, repeats and
            // dispense number, and the blank substituted-drug code constant.
            ScriptTracking scriptTracking = new ScriptTracking()
            {
                PatientID = Convert.ToInt32(patient.Id),
                ExternalPatientID = patient.FredPatientId,
                ScriptNumber = (long)fredScript.ScriptNumber,
                DrugCode = fredScript.DrugCode,
                DispenseStatus = fredScript.IsOwing ? DispenseSystemStatus.ScriptOwing : ConvertStatusTracking.GetStatus(fredScript.ScriptStatus),
                Status = ScriptTrackingStatus.New,
                DateDispensed = script.DispenseDate,
                Quantity = script.Quantity,
                SubstitutedByDrugCode = Consts.BLANK_SUBSTITUTED_DRUG_CODE,
                CalculatedScriptNumber = script.OriginalScriptNumber,
                MaxDispense = Convert.ToInt32(script.Repeats),
                DispenseNum = script.RepeatNumber,
                Dir = script.DirectionsFull,
                DateModified = DateTime.Now
            };

            // Replaces the raw directions assigned above with the formatted text, so created
            // records match what UpdateExistingTracking compares against.
            if (!string.IsNullOrEmpty(script.DirectionsFull))
            {
                scriptTracking.Dir = FormatDirections(script.DirectionsFull);
            }

            // Saved through the domain model, outside the db context used for the mirrored tables.
            scriptTracking.SmartSave();
            return true;
        }

        /// <summary>
        /// Updates repeats left
        /// FredNXT API doesn't support getting ItemHistory by patient id so we have to keep track here
        /// </summary>
        /// <param name="db"></param>
        /// <param name="patient"></param>
        /// <param name="script"></param>
        /// <param name="fredScript"></param>
        private void UpdateRepeatsLeft(PppModel db, Patient patient, FREDNXT_SCRIPT script, FredNXTDispenseScript fredScript)
        {
            // One row per patient and drug code, so the latest processed script for a drug
            // overwrites repeats left from earlier scripts of that drug. The generic code comes
            // from the local DRUG table, or is empty when no drug has that code.
            FredNXT_RPTS_Left repeatsLeft = FredNXT_RPTS_Left.FindByDrugCodePatientId(patient.Id, fredScript.DrugCode);
            var drugCode = db.DRUGs.FirstOrDefault(x => x.CODE == fredScript.DrugCode);
            if (repeatsLeft == null)
            {
                FredNXT_RPTS_Left t = new FredNXT_RPTS_Left()
                {
                    DrugCode = fredScript.DrugCode,
                    PatientId = patient.Id,
                    RepeatsLeft = script.RepeatsLeft,
                    DateDispensed = script.DispenseDate,
                    GenericCode = drugCode != null ? drugCode.GENERICCODE : string.Empty
                };
                t.SmartSave();
            }
            else
            {
                //Updates repeatsLeft if it's NOT the same repeatsLeft
                //in which case may the Script was returned from dispensing and somehow
                //the quantity is recalculated and changed
                if (repeatsLeft.RepeatsLeft != script.RepeatsLeft
                    || repeatsLeft.DateDispensed != script.DispenseDate)
                {
                    repeatsLeft.RepeatsLeft = script.RepeatsLeft;
                    repeatsLeft.DateDispensed = script.DispenseDate;
                    repeatsLeft.GenericCode = drugCode != null ? drugCode.GENERICCODE : string.Empty;
                    repeatsLeft.SmartSave();
                }
            }
        }

        #region Mapping

        /// <summary>
        /// Removes RACFID and other noises
        /// </summary>
        /// <param name="directions"></param>
        /// <returns></returns>
        private static string FormatDirections(string directions)
        {
            // Cleans the directions with Utils.RemoveRACFIDAndNoises, then passes them through
            // Utils.Left with a limit of 200.
            string result = Utils.RemoveRACFIDAndNoises(directions);
            return Utils.Left(result, 200);
        }

        /// <summary>
        /// Map from FredNXTFacility to PractiPakPlus FREDNXT_FACILITY
        /// </summary>
        /// <param name="fredFac"></param>
        /// <returns></returns>
        private static FREDNXT_FACILITY MapFacility(FredNXTFacility fredFac)
        {
            // A straight field copy that keeps the remote Id, which SyncFacility relies on to find
            // and replace the previous row.
            return new FREDNXT_FACILITY()
            {
                Id = fredFac.Id,
                AltPostCode = fredFac.AltPostCode,
                AltState = fredFac.AltState,
                AltStreetAddress = fredFac.AltStreetAddress,
                AltSuburb = fredFac.AltSuburb,
                Email = fredFac.Email,
                FacilityType = fredFac.FacilityType,
                FastCode = fredFac.FastCode,
                Fax = fredFac.Fax,
                HospitalProviderNumber = fredFac.HospitalProviderNumber,
                Mobile = fredFac.Mobile,
                ModifiedDateTime = fredFac.ModifiedDateTime,
                Name = fredFac.Name,
                Phone = fredFac.Phone,
                Postcode = fredFac.Postcode,
                RACFId = fredFac.RACFId,
                State = fredFac.State,
                StoreNumber = fredFac.StoreNumber,
                StreetAddress = fredFac.StreetAddress,
                Suburb = fredFac.Suburb
            };
        }

        /// <summary>
        /// Map from FredNXTDispenseScript to PractiPakPlus FREDNXT_SCRIPT
        /// </summary>
        /// <param name="fredScript"></param>
        /// <returns></returns>
        private static FREDNXT_SCRIPT MapScript(FredNXTDispenseScript fredScript)
        {
            return new FREDNXT_SCRIPT()
            {
                Id = fredScript.Id,
                AlternateDescription = fredScript.AlternateDescription,
                ApprovalNumber = fredScript.ApprovalNumber,
                AuthorityNumber = fredScript.AuthorityNumber,
                Barcode = fredScript.Barcode,
                Classification = fredScript.Classification,
                ConcessionNumber = fredScript.ConcessionNumber,
                CoPaymentDiscount = fredScript.CoPaymentDiscount,
                Cost = fredScript.Cost,
                CtgCoPaymentRelief = fredScript.CtgCoPaymentRelief,
                Description = fredScript.Description,
                DirectionsFull = fredScript.DirectionsFull,
                DispenseClaimCategory = fredScript.DispenseClaimCategory,
                DispenseDate = fredScript.DispenseDate,
                DrugCode = fredScript.DrugCode,
                DrugSchedule = fredScript.DrugSchedule,
                ErxScriptId = fredScript.ErxScriptId,
                EScriptIncentive = fredScript.EScriptIncentive,
                FastRepeatCode = fredScript.FastRepeatCode,
                GenericIngredient = fredScript.GenericIngredient,
                GovernmentEstimatedRebate = fredScript.GovernmentEstimatedRebate,
                IsAuthorityScript = fredScript.IsAuthorityScript,
                IsDeferred = fredScript.IsDeferred,
                IsGenericSubstitutionUsed = fredScript.IsGenericSubstitutionUsed,
                IsHospitalOrFacilityPatient = fredScript.IsHospitalOrFacilityPatient,
                IsImmediateSupply = fredScript.IsImmediateSupply,
                IsMedicareNumberValid = fredScript.IsMedicareNumberValid,
                IsOwing = fredScript.IsOwing,
                IsPBS = fredScript.IsPBS,
                IsPreviouslyDeferred = fredScript.IsPreviouslyDeferred,
                IsReg24Dispensing = fredScript.IsReg24Dispensing,
                IsS8Report = fredScript.IsS8Report,
                ItemId = fredScript.ItemId,
                ManufacturerCode = fredScript.ManufacturerCode,
                MaxDispenseQuantity = Convert.ToDouble(fredScript.MaxDispenseQuantity),
                MedicareNumber = fredScript.MedicareNumber,
                ModifiedDateTime = fredScript.ModifiedDateTime,
                NhsDispensedCode = fredScript.NhsDispensedCode,
                OperatorId = fredScript.OperatorId,
                OperatorName = fredScript.OperatorName,
                OriginalPharmacyNumber = fredScript.OriginalPharmacyNumber,
                OriginalScriptNumber = fredScript.OriginalScriptNumber,
                PackSize = Convert.ToDouble(fredScript.PackSize),
                PatientCategory = fredScript.PatientCategory,
                PatientDateOfBirth = fredScript.PatientDateOfBirth,
                PatientGender = fredScript.PatientGender,
                PatientId = fredScript.PatientId,
                PatientName = fredScript.PatientName,
                PatientPostalState = fredScript.PatientPostalState,
                PatientPostcode = fredScript.PatientPostcode,
                PatientPrice = fredScript.PatientPrice,
                PatientStreetAddress = fredScript.PatientStreetAddress,
                PatientSuburb = fredScript.PatientSuburb,
                PatientTitle = fredScript.PatientTitle,
                PBSCode = fredScript.PBSCode,
                PremiumFreeIncentive = fredScript.PremiumFreeIncentive,
                PrescribedDate = fredScript.PrescribedDate,
                PrescriberId = fredScript.PrescriberId,
                PrescriberName = fredScript.PrescriberName,
                PrescriberNumber = fredScript.PrescriberNumber,
                PrescriberPhone = fredScript.PrescriberPhone,
                PrescriberPostalState = fredScript.PrescriberPostalState,
                PrescriberPostcode = fredScript.PrescriberPostcode,
                PrescriberStreetAddress = fredScript.PrescriberStreetAddress,
                PrescriberSuburb = fredScript.PrescriberSuburb,
                PrescriberType = fredScript.PrescriberType,
                PrfSafetyNetContribution = fredScript.PrfSafetyNetContribution,
                PrivateTax = fredScript.PrivateTax,
                Quantity = fredScript.Quantity,
                RepatNumber = fredScript.RepatNumber,
                RepeatNumber = fredScript.RepeatNumber,
                Repeats = fredScript.Repeats,
                RepeatsLeft = fredScript.RepeatsLeft,
                ScriptClass = fredScript.ScriptClass,
                ScriptId = fredScript.ScriptId,
                ScriptNumber = fredScript.ScriptNumber,
                ScriptStatus = fredScript.ScriptStatus,
                ScriptType = fredScript.ScriptType,
                ScriptTypeHotKey = fredScript.ScriptTypeHotKey,
                StoreNumber = fredScript.StoreNumber,
                ERXRepeatSCID = fredScript.ERXRepeatSCID,
                ERXScriptSCID = fredScript.ERXScriptSCID
            };
        }

        /// <summary>
        /// Map from FredNXTPrescriber to PractiPakPlus FREDNXT_DOCTOR
        /// </summary>
        /// <param name="fredDoctor"></param>
        /// <returns></returns>
        private static FREDNXT_DOCTOR MapDoctor(FredNXTPrescriber fredDoctor)
        {
            // Field copy that keeps the remote Id, which SyncDoctor uses to replace the earlier
            // row.
            return new FREDNXT_DOCTOR()
            {
                Id = fredDoctor.Id,
                Email = fredDoctor.Email,
                FastCode = fredDoctor.FastCode,
                Fax = fredDoctor.Fax,
                FirstName = fredDoctor.FirstName,
                LastName = fredDoctor.LastName,
                Mobile = fredDoctor.Mobile,
                ModifiedDateTime = fredDoctor.ModifiedDateTime,
                Phone = fredDoctor.Phone,
                Postcode = fredDoctor.Postcode,
                PrescriberNumber = fredDoctor.PrescriberNumber,
                PrescriberType = fredDoctor.PrescriberType,
                State = fredDoctor.State,
                Status = fredDoctor.Status,
                StoreNumber = fredDoctor.StoreNumber,
                StreetAddress = fredDoctor.StreetAddress
            };
        }

        /// <summary>
        /// Map from FredNXTPatient to PractiPakPlus FREDNXT_PATIENT
        /// </summary>
        /// <param name="fredPat"></param>
        /// <returns></returns>
        private static FREDNXT_PATIENT MapPatient(FredNXTPatient fredPat)
        {
            // Field copy that keeps the remote Id and PreferredPrescriberId as the API returned
            // them.
            return new FREDNXT_PATIENT()
            {
                Id = fredPat.Id,
                AccountNumber = fredPat.AccountNumber,
                BedNumber = fredPat.BedNumber,
                Category = fredPat.Category,
                ConcessionExpiryDate = fredPat.ConcessionExpiryDate,
                ConcessionNumber = fredPat.ConcessionNumber,
                DateOfBirth = fredPat.DateOfBirth,
                Email = fredPat.Email,
                FacililityId = fredPat.FacililityId,
                FacilityName = fredPat.FacilityName,
                FacilityNumber = fredPat.FacilityNumber,
                FacilityType = fredPat.FacilityType,
                FamilyId = fredPat.FamilyId,
                FirstName = fredPat.FirstName,
                Gender = fredPat.Gender,
                GenericOnly = fredPat.GenericOnly,
                IsAboriginal = fredPat.IsAboriginal,
                IsCTG = fredPat.IsCTG,
                IsHospitalorFacilityPatient = fredPat.IsHospitalorFacilityPatient,
                IsTorresStraitIslander = fredPat.IsTorresStraitIslander,
                LastName = fredPat.LastName,
                MedChartEndDate = fredPat.MedChartEndDate,
                MedicareExpiryDate = fredPat.MedicareExpiryDate,
                MedicareFirstName = fredPat.MedicareFirstName,
                MedicareLastName = fredPat.MedicareLastName,
                MedicareNumber = fredPat.MedicareNumber,
                Mobile = fredPat.Mobile,
                ModifiedDateTime = fredPat.ModifiedDateTime,
                Note = fredPat.Note,
                Phone = fredPat.Phone,
                Postcode = fredPat.Postcode,
                PreferredPrescriberId = fredPat.PreferredPrescriberId,
                PreferredPrescriberName = fredPat.PreferredPrescriberName,
                PreviousSafetyNetNumber = fredPat.PreviousSafetyNetNumber,
                RepatNumber = fredPat.RepatNumber,
                RepatType = fredPat.RepatType,
                RepeatsHeldAtPharmacy = fredPat.RepeatsHeldAtPharmacy,
                RoomNumber = fredPat.RoomNumber,
                SafetyNetNumber = fredPat.SafetyNetNumber,
                State = fredPat.State,
                Status = fredPat.Status,
                StoreNumber = fredPat.StoreNumber,
                StreetAddress = fredPat.StreetAddress,
                Suburb = fredPat.Suburb,
                Title = fredPat.Title,
                URNumber = fredPat.URNumber,
                WardNumber = fredPat.WardNumber
            };
        }
        #endregion

        #region FredNXT API

        /// <summary>
        /// Get all FredNXT facilities that are in POS data
        /// </summary>
        /// <returns></returns>
        public async Task<List<FredNXTFacility>> GetAllFacilities()
        {
            // Keeps only remote facilities whose FastCode matches at least one local facility
            // dispense code. If an error occurs partway through the loop, the facilities matched
            // so far are still returned.
            List<FredNXTFacility> facilities = new List<FredNXTFacility>();
            try
            {
                // The null argument is passed to the manager as given; access key, subscription
                // key and key mode come from the constructor.
                List<FredNXTFacility> fredFacList = await FredNXTFacilityManager.GetAllFacilities(apiURL, accessKey, subscriptionKey, null, isFredApiKey);
                if (fredFacList.Any())
                {
                    foreach (var eachFac in fredFacList)
                    {
                        if (Facility.FindByDispenseCode(eachFac.FastCode).Length > 0)
                        {
                            facilities.Add(eachFac);
                        }
                    }
                }
                // The count in this message is after local filtering, not the number the API
                // returned.
                string fredFacMsg = $"{facilities.Count} facilities will be synced with FredNXT";
                RaiseMessage(fredFacMsg);
            }
            catch (Exception exp)
            {
                logger.Log(LogLevel.Error, exp.ToString());
                RaiseMessage("Failed to get all facilities");
            }

            return facilities;
        }

        /// <summary>
        /// Get all FredNXT patients from a FredNXT facility
        /// </summary>
        /// <param name="fredFac"></param>
        /// <param name="lastCheck"></param>
        /// <returns></returns>
        public async Task<List<FredNXTPatient>> GetFredNXTPatients(FredNXTFacility fredFac, DateTime? lastCheck)
        {
            // Returns an empty list when the API call fails, so the facility is processed with no
            // patients rather than failing.
            List<FredNXTPatient> fredPatList = new List<FredNXTPatient>();
            try
            {
                fredPatList = await FredNXTPatientManager.GetAllPatientsByFacility(apiURL, accessKey, subscriptionKey, fredFac.Id, lastCheck, isFredApiKey);
            }
            catch (Exception exp)
            {
                logger.Log(LogLevel.Error, exp.ToString());
                RaiseMessage($"Failed to get patients of facility: {fredFac.Name}");
            }

            // Duplicates by patient Id are removed, keeping the first one, so each patient is
            // synced once per facility even if the API repeats it.
            return fredPatList.DistinctBy(x => x.Id).ToList();
        }

        /// <summary>
        /// Get a FredNXT Doctor info
        /// </summary>
        /// <param name="doctorId">The doctor Id</param>
        public async Task<FredNXTPrescriber> GetFredNXTDoctor(long doctorId)
        {
            // Null on failure; StartSync then skips the doctor sync but still marks the id as
            // handled.
            FredNXTPrescriber doctor = null;
            try
            {
                doctor = await FredNXTDoctorManager.GetDoctor(apiURL, accessKey, subscriptionKey, doctorId, isFredApiKey);
            }
            catch (Exception exp)
            {
                logger.Log(LogLevel.Error, exp.ToString(), "Get FredNXT Doctor has an error");
                RaiseMessage($"Failed to get Doctor with Id: {doctorId}");
            }

            return doctor;
        }

        /// <summary>
        /// Get a list of FredNXT Doctors
        /// According to API doc, returned data depend on the token
        /// </summary>
        /// <param name="lastCheck">Last date checked</param>
        public async Task<List<FredNXTPrescriber>> GetAllDoctors(DateTime? lastCheck)
        {
            // Empty on failure, so StartSync falls back to fetching each doctor individually.
            List<FredNXTPrescriber> doctorList = new List<FredNXTPrescriber>();
            try
            {
                doctorList = await FredNXTDoctorManager.GetAllDoctors(apiURL, accessKey, subscriptionKey, lastCheck, isFredApiKey);
            }
            catch (Exception exp)
            {
                logger.Log(LogLevel.Error, exp.ToString(), "Failed to get all FredNXT Doctors");
                RaiseMessage("Failed to get all FredNXT Doctors");
            }

            return doctorList;
        }

        /// <summary>
        /// Get a list of FredNXT script dispensed
        /// </summary>
        /// <param name="fredPatId">The FredNXT patient id</param>
        /// <param name="fromDate">start date</param>
        /// <param name="toDate">end date to query</param>
        public async Task<List<FredNXTDispenseScript>> GetScriptsByPatient(long fredPatId, DateTime fromDate, DateTime toDate)
        {
            // Empty on failure, so the callers save nothing for this patient and the run goes on.
            List<FredNXTDispenseScript> fredScriptList = new List<FredNXTDispenseScript>();
            try
            {
                fredScriptList = await FredNXTScriptManager.GetScriptsByPatient(apiURL, accessKey, subscriptionKey,
                                                                                fredPatId, fromDate, toDate, isFredApiKey);
            }
            catch (Exception exp)
            {
                logger.Log(LogLevel.Error, exp.ToString(), "Failed to get scripts of patient");
                RaiseMessage($"Failed to get scripts of patient Id: {fredPatId}");
            }

            return fredScriptList;
        }
        #endregion
    }
}
