/*
 * Takes one queued message with script codes or prescription IDs and passes the matching scripts
 * to the dispensing system set in the pharmacy config. ProcessQScript reads the SQS payload and
 * takes one of two paths. Script codes go straight to NewMinfos. Prescription IDs are sent to the
 * web API, and the reply is deserialized into the record type of the configured system. Each
 * branch that talks to the dispensing system shares one DispenseIntegrationHelper and calls
 * ConnectToDispense before CloseDispense, which it runs in a finally block. The Fred branch also
 * drives the QScriptMonitor singleton and writes its config file before saving repeats.
 */
using Castle.ActiveRecord;
using Common;
using Common.Model;
using dispenseFredDispensePlusService.Models;
using dispenseFredNXTService;
using FredPakService.Manager;
using MinfosService.Manager;
using ObvoVo.Helper;
using ObvoVo.Models;
using NewMinfosService.ClassHelpers;
using NewMinfosService.Manager;
using NewMinfosService.Models;
using Newtonsoft.Json;
using PractiPakPlus.DatabaseModels;
using PractiPakPlus.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZService.Manager;
using PractiPakPlus.WordReport;
using FredDispensePlusService;
using NLog;

namespace ObvoVo.Controller
{
    /// <summary>
    /// Everything a call needs is fixed at construction, so each instance serves the single SQS
    /// message it was built with.
    /// </summary>
    public class QScriptController
    {
        /// <summary>
        /// Every entry from this class goes to the logger named "QScript", so the NLog rules for
        /// that name apply to all of them.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("QScript");
        /// <summary>
        /// Selects the branch in ProcessQScript and supplies every endpoint, credential and folder
        /// path used below.
        /// </summary>
        private OIPharmacyConfigDTO _pharConfig;
        private WebApiConfig _webApiConfig;
        /// <summary>
        /// Its Payload holds the key/value pairs SCRIPTCODES and PRESCRIPTIONIDS that
        /// ProcessQScript reads.
        /// </summary>
        private SQSReponse _sqsReponse;
        /// <summary>
        /// Passed as the quick-dispense flag to each repeat lookup in the Fred, NewMinfos and
        /// DWPlus branches.
        /// </summary>
        private bool _turnOnQuickDispense;
        /// <summary>
        /// Copied into the EnhancedDORPTS field of the monitor config in
        /// SendConfigToQscriptMonitor.
        /// </summary>
        private bool _enhanced;
        /// <summary>
        /// One helper serves every branch, so a connection opened by ConnectToDispense must be
        /// closed with CloseDispense before another branch or call can use it.
        /// </summary>
        private DispenseIntegrationHelper _dispenseIntegrationHelper;

        // Constants for file and folder names
        private const string FQM_FOLDER = "fred-qscript-monitor";
        private const string WAKEUP_FQM_FILE = "wake-up-fqm.txt";
        /// <summary>
        /// Name of the JSON file that SendConfigToQscriptMonitor writes inside FQM_FOLDER under the
        /// application startup path.
        /// </summary>
        private const string FQM_FILE_CONFIG = "config-fqm.txt";

        // Delay between script processing operations to prevent file conflicts
        private const int SCRIPT_PROCESSING_DELAY_MS = 100;

        /// <summary>
        /// Only stores the arguments and builds the integration helper; no login, HTTP call or
        /// dispense connection happens until a method is called.
        /// </summary>
        public QScriptController(OIPharmacyConfigDTO pharConfig, WebApiConfig webApiConfig, SQSReponse sqsReponse)
        {
            _pharConfig = pharConfig;
            _webApiConfig = webApiConfig;
            _sqsReponse = sqsReponse;
            _dispenseIntegrationHelper = new DispenseIntegrationHelper(_pharConfig);
        }

        /// <summary>
        /// Logs in again on each call to get a fresh token, then POSTs the IDs as JSON to
        /// {URL}/api/quickdispense/ids and returns the response body as a raw string. For example,
        /// ["12","34"] is sent as {"prescriptionIds":["12","34"]}. It returns null only when login
        /// fails.
        /// </summary>
        public string GetQscriptByPrescriptionIds(List<string> prescriptionIds)
        {
            var login = new LoginController(_webApiConfig);
            var tokenData = login.ReLogin();

            // A missing or blank token stops the request before any HTTP call is made, and the
            // caller gets null.
            if (tokenData == null || string.IsNullOrWhiteSpace(tokenData.token))
            {
                logger.Error("Re-login with Alnovio Cloud failed!");
                return null;
            }

            // The anonymous type takes its property name from the variable, so the JSON key is
            // exactly "prescriptionIds".
            var payload = new { prescriptionIds };

            string myJson = JsonConvert.SerializeObject(payload);

            using (var client = new System.Net.Http.HttpClient())
            {
                if (!string.IsNullOrWhiteSpace(tokenData.token))
                {
                    // Clearing first leaves Authorization as the only default header. The token is
                    // sent as it is, with no scheme prefix added.
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", tokenData.token);
                }

                // The length header is set from the UTF-8 byte count, not the character count, so
                // a non-ASCII character adds two or more bytes.
                var contentJsonBytes = Encoding.UTF8.GetBytes(myJson);

                using (var content = new System.Net.Http.StreamContent(new MemoryStream(contentJsonBytes)))
                {
                    var url = string.Format("{0}/{1}", _webApiConfig.URL, "api/quickdispense/ids");
                    content.Headers.ContentLength = contentJsonBytes.Length;
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    // Blocks on .Result for both the send and the read. A network failure surfaces
                    // as an AggregateException to the caller, and in ProcessQScript the outer
                    // catch logs it.
                    return client.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
                }
            }
        }

        /// <summary>
        /// Parses twice. The untyped DeserializeObject unwraps a reply that is a JSON string
        /// holding JSON, and ToString turns a plain array back into text. For example,
        /// "\"[{...}]\"" becomes "[{...}]", which the typed call then maps to the list.
        /// </summary>
        public List<FredQScript> GetFredQscriptByPrescriptionIds(List<string> prescriptionIds)
        {
            return JsonConvert.DeserializeObject<List<FredQScript>>(JsonConvert.DeserializeObject(GetQscriptByPrescriptionIds(prescriptionIds)).ToString());
        }

        /// <summary>
        /// Same two-pass parse as the Fred version, mapped to the NewMinfos record type.
        /// </summary>
        public List<MinfosQScript> GetMinfosQscriptByPrescriptionIds(List<string> prescriptionIds)
        {
            return JsonConvert.DeserializeObject<List<MinfosQScript>>(JsonConvert.DeserializeObject(GetQscriptByPrescriptionIds(prescriptionIds)).ToString());
        }

        /// <summary>
        /// Same two-pass parse, mapped to the FredNxt queue DTO that is later posted one item at a
        /// time.
        /// </summary>
        public List<FredNXTQueuetDTO> GetFredNXTQScriptByPrescriptionIds(List<string> prescriptionIds)
        {
            return JsonConvert.DeserializeObject<List<FredNXTQueuetDTO>>(JsonConvert.DeserializeObject(GetQscriptByPrescriptionIds(prescriptionIds)).ToString());
        }

        /// <summary>
        /// Unlike the other typed wrappers, this returns null when the raw call returns null, and
        /// the Z branch checks for that before using the list.
        /// </summary>
        public List<ZQScript> GetBaseQscriptByPrescriptionIds(List<string> prescriptionIds)
        {
            var data = GetQscriptByPrescriptionIds(prescriptionIds);
            return data == null ? null : JsonConvert.DeserializeObject<List<ZQScript>>(JsonConvert.DeserializeObject(data).ToString());
        }

        /// <summary>
        /// Same two-pass parse, mapped to the DWPlus record type.
        /// </summary>
        public List<DWQScript> GetDWScriptByPrescriptionIds(List<string> prescriptionIds)
        {
            return JsonConvert.DeserializeObject<List<DWQScript>>(JsonConvert.DeserializeObject(GetQscriptByPrescriptionIds(prescriptionIds)).ToString());
        }

        /// <summary>
        /// Logs the requested IDs and the raw response body before parsing, so the log can be
        /// compared with what was deserialized.
        /// </summary>
        public List<FredDispensePlusQScript> GetFredDispensePlusQScriptByPrescriptionIds(List<string> prescriptionIds)
        {
            logger.Info("PrescriptionIds: " + string.Join(",", prescriptionIds));
            var data = GetQscriptByPrescriptionIds(prescriptionIds);

            logger.Info(data);
            return JsonConvert.DeserializeObject<List<FredDispensePlusQScript>>(JsonConvert.DeserializeObject(data).ToString());
        }

        /// <summary>
        /// Any exception that escapes a branch is caught at the bottom, logged and not rethrown.
        /// The SCRIPTCODES path runs only when the dispensing system is NewMinfos. Otherwise
        /// PRESCRIPTIONIDS chooses a per-system branch, and a payload with neither key does
        /// nothing.
        /// </summary>
        public void ProcessQScript()
        {
            try
            {
                logger.Info("Starting QScript ...");

                // Log SQS payload for debugging
                logger.Warn("QScript SQS payload content: " + JsonConvert.SerializeObject(_sqsReponse.Payload));

                // With no matching key, FirstOrDefault on key/value pairs returns the default pair
                // with a null key and value, which is why the checks below compare against
                // default. Key matching is exact and case-sensitive.
                var scriptCodes = _sqsReponse.Payload.FirstOrDefault(x => x.Key == "SCRIPTCODES");
                var prescriptionIdList = _sqsReponse.Payload.FirstOrDefault(x => x.Key == "PRESCRIPTIONIDS");

                // If SCRIPTCODES is present, handle it inline — no HTTP callback required.
                if (!scriptCodes.Equals(default(KeyValuePair<string, string>)) &&
                    _pharConfig.DispensingSystem == DispensingSystem.NewMinfos)
                {
                    // Both keys present is logged but not an error; the script codes win and the
                    // prescription IDs are ignored.
                    if (!prescriptionIdList.Equals(default(KeyValuePair<string, string>)))
                    {
                        logger.Warn("SQS payload contains both SCRIPTCODES and PRESCRIPTIONIDS keys. Using SCRIPTCODES path.");
                    }

                    logger.Info("Using inline SCRIPTCODES processing path");

                    // Each comma-separated piece is trimmed and parsed. For example, "101,
                    // 102,,abc" gives [101, 102]; the empty piece is dropped silently and "abc" is
                    // logged as a warning.
                    var parsedCodes = new List<int>();
                    foreach (string raw in scriptCodes.Value.Split(','))
                    {
                        int code;
                        if (int.TryParse(raw.Trim(), out code))
                        {
                            parsedCodes.Add(code);
                        }
                        else if (!string.IsNullOrWhiteSpace(raw))
                        {
                            logger.Warn("Skipping invalid script code value: {0}", raw.Trim());
                        }
                    }

                    // Returning here skips both connect and close, since no connection has been
                    // opened yet.
                    if (parsedCodes.Count == 0)
                    {
                        logger.Warn("No valid script codes found in SCRIPTCODES payload");
                        return;
                    }

                    try
                    {
                        // Each code is queued on its own. An exception for one code is logged and
                        // the loop moves on to the next, so a failed queue does not stop the rest.
                        if (_dispenseIntegrationHelper.ConnectToDispense())
                        {
                            foreach (int code in parsedCodes)
                            {
                                try
                                {
                                    logger.Info("Queue Repeat (inline): " + code);
                                    NewMinfosScriptManager.QueueRepeat(_pharConfig.MinfosServerURL, _pharConfig.MinfosUserName, _pharConfig.MinfosPassword, code);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, "Error queuing script code {0}", code);
                                }
                            }
                        }
                        else
                        {
                            logger.Error("Failed to connect to Minfos for inline QScript processing");
                        }
                    }
                    finally
                    {
                        // Runs even when ConnectToDispense returned false or a queue call threw.
                        _dispenseIntegrationHelper.CloseDispense();
                    }
                }
                else if (!prescriptionIdList.Equals(default(KeyValuePair<string, string>)))
                {
                    // Split on commas with no trim or empty check, so "A, B" sends "A" and " B"
                    // exactly as written.
                    var prescriptionIds = prescriptionIdList.Value.Split(',').ToList();

                    // This is a standalone if, and the NewMinfos check below starts its own
                    // if/else-if chain; the system has a single value, so at most one branch runs.
                    if (_pharConfig.DispensingSystem == DispensingSystem.Fred)
                    {
                        // Returns before the monitor is touched, so its watch state stays as it
                        // was.
                        if (string.IsNullOrEmpty(_pharConfig.PathForDORPTS))
                        {
                            logger.Error("Path to DORPTS.DBF is not configured");
                            return;
                        }

                        if (!Directory.Exists(_pharConfig.PathForDORPTS))
                        {
                            Directory.CreateDirectory(_pharConfig.PathForDORPTS);
                        }

                        // The monitor is a shared singleton. Watching for DORPTS changes is turned
                        // off here and turned back on in the finally only after GetDoRepeats, so
                        // it stays off through every write below.
                        var qscriptMonitor = QScriptMonitor.Instance;
                        qscriptMonitor.Configuration(_pharConfig);
                        qscriptMonitor.WatchDoRptChange(false);
                        // The order is monitor reset, config file written, sync object reset,
                        // NORPTPRN.DAT presence recorded, then scripts fetched. The presence flag
                        // is taken before any save so that it can be restored afterwards.
                        try
                        {
                            qscriptMonitor.Reset();
                            SendConfigToQscriptMonitor();
                            var alnoVioSyncFredQscript = new AlnoVioSyncFredQscript(_pharConfig.FredDataBaseFolder, _pharConfig.PathForDORPTS);
                            alnoVioSyncFredQscript.Reset();
                            var isNORPTPRN_DATPresent = alnoVioSyncFredQscript.IsNORPTPRN_DATPresent();
                            var fredQscript = GetFredQscriptByPrescriptionIds(prescriptionIds);
                            // The monitor is woken only when at least one script came back; the
                            // processing below runs either way.
                            if (fredQscript != null && fredQscript.Count > 0)
                            {
                                qscriptMonitor.WakeQScriptMonitorUp();
                            }
                            var scriptSavedCount = 0;
                            // The boolean result is not checked, so saving goes ahead whether or
                            // not the connection opened.
                            _dispenseIntegrationHelper.ConnectToDispense();

                            // Two passes: repeat codes are collected for all scripts first, so the
                            // total (repeatInfos.Count) is known before any save and can be
                            // reported as progress.
                            var repeatInfos = new List<RepeatInfo>();

                            foreach (var script in fredQscript)
                            {
                                var repeatInformation = alnoVioSyncFredQscript.GetRepeatInformation(
                                    script.ExternalPatientId,
                                    script.DrugCode,
                                    null,
                                    script.GenericCode,
                                    _turnOnQuickDispense,
                                    script.MonthToExpireDrug);

                                // A script with no repeat code is skipped and is not counted in
                                // the total passed to the monitor.
                                if (repeatInformation == null || string.IsNullOrEmpty(repeatInformation.RepeatCode))
                                {
                                    logger.Error("Error getting repeat information for patient {PatientNumber}, drug {DrugCode}", 
                                        script.ExternalPatientId, script.DrugCode);
                                    continue;
                                }

                                var repeatInfo = new RepeatInfo
                                {
                                    PatientNumber = script.ExternalPatientId,
                                    RepeatCode = repeatInformation.RepeatCode
                                };
                                
                                repeatInfos.Add(repeatInfo);
                            }

                            // Progress is reported only after a successful save. For example, with
                            // 3 infos where the second fails, the monitor gets (3,1) and then
                            // (3,2).
                            foreach (var repeatInfo in repeatInfos)
                            {
                                try
                                {
                                    if (alnoVioSyncFredQscript.Save(repeatInfo.PatientNumber, 
                                                                 repeatInfo.RepeatCode))
                                    {
                                        scriptSavedCount++;
                                        qscriptMonitor.UpdateQScriptInfo(repeatInfos.Count, scriptSavedCount);
                                    }
                                    else
                                    {
                                        logger.Warn("Failed to save script for patient {PatientNumber}", repeatInfo.PatientNumber);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, "Error saving script for patient {PatientNumber}", repeatInfo.PatientNumber);
                                }
                                
                                // Small delay between processing scripts to prevent file conflicts
                                System.Threading.Thread.Sleep(SCRIPT_PROCESSING_DELAY_MS);
                            }

                            // Puts NORPTPRN.DAT back into the state it was in before the saves:
                            // present if it was there, absent if it was not.
                            if (isNORPTPRN_DATPresent)
                            {
                                alnoVioSyncFredQscript.makeSureNORPTPRN_DATExists();
                            }
                            else
                            {
                                alnoVioSyncFredQscript.makeSureNORPTPRN_DATNotPresent();
                            }
                        }
                        finally
                        {
                            // Closes the dispense connection, collects repeats in GetDoRepeats,
                            // then turns watching back on. This runs even if fetching or saving
                            // threw.
                            _dispenseIntegrationHelper.CloseDispense();
                            qscriptMonitor.GetDoRepeats();
                            qscriptMonitor.WatchDoRptChange(true);
                        }
                    }
                    // Scripts are fetched before connecting, then grouped by PatientGroupName, so
                    // each group gets one NewScriptsNeededReport. Within a group they are grouped
                    // by ExternalPatientId, so repeats are looked up once per patient.
                    if (_pharConfig.DispensingSystem == DispensingSystem.NewMinfos)
                    {
                        try
                        {
                            var groupedScripts = GetMinfosQscriptByPrescriptionIds(prescriptionIds).GroupBy(x => x.PatientGroupName);

                            if (_dispenseIntegrationHelper.ConnectToDispense())
                            {
                                foreach (var patientGroupName in groupedScripts)
                                {
                                    // Each patient group gets its own report, built with a null
                                    // first argument and the group name. Rows are added only for
                                    // scripts with zero repeats left.
                                    var newScriptsNeededReport = new NewScriptsNeededReport(null, patientGroupName.Key);

                                    foreach (var item in patientGroupName.GroupBy(a => a.ExternalPatientId))
                                    {
                                        // Blank drug and generic codes and null dates ask for the
                                        // patient's repeats across all drugs, and the result is
                                        // reused for each of that patient's scripts below.
                                        var repeatManager = _dispenseIntegrationHelper.GetRepeatsLeft(item.Key, "", null, "", _turnOnQuickDispense, null);
                                        
                                        // Distinct relies on DrugModel's own equality when
                                        // removing repeated drug code/barcode pairs.
                                        var drugModel = repeatManager.Repeats.Select(x => new DrugModel
                                        {
                                            DrugCode = x.DrugCode,
                                            Barcode = x.Barcode
                                        }).Distinct();
                                        
                                        // Drug details are looked up once per patient from the
                                        // repeats' codes and passed into every
                                        // UpdateNewMinfosRepeatManager call for that patient.
                                        var drugDtos = AlnoVioCloudHelper.GetDrugsByOtherMeans(_webApiConfig, drugModel);
                                        logger.Warn("Drugs: " + string.Join(", ", drugDtos.Select(x => x.DrugCode)));

                                        foreach (var repeat in item)
                                        {
                                            var externalPatientId = repeat.ExternalPatientId;
                                            var drugCode = repeat.DrugCode;
                                            var drugName = repeat.DrugName;
                                            var genericCode = repeat.GenericCode;
                                            var balance = repeat.Balance;
                                            var monthToExpireDrug = repeat.MonthToExpireDrug;
                                            var drug = new Drug { Code = drugCode, GenericCode = genericCode };

                                            // Updates the shared per-patient repeat manager for
                                            // this drug before the expiry check, the oldest-repeat
                                            // choice and the repeat count read from it.
                                            _dispenseIntegrationHelper.UpdateNewMinfosRepeatManager(repeatManager, drug, drugDtos);

                                            var expired = repeatManager.HasExpired(repeat.MonthToExpireDrug);

                                            foreach (var r in repeatManager.Repeats)
                                            {
                                                logger.Warn(
                                                    "DrugCode: {0}, Barcode: {1}, ScriptNumber: {2}, ScriptCode: {3}, DateScripted: {4}, ScriptStatus: {5}, RepeatsLeft: {6}, OriginalScriptNumber: {7}",
                                                    r.DrugCode, r.Barcode, r.ScriptNumber, r.ScriptCode, r.DateScripted, r.ScriptStatus, r.RepeatsLeft, r.OriginalScriptNumber);
                                            }

                                            // Queued only when the oldest repeat is valid and not
                                            // expired under this script's MonthToExpireDrug;
                                            // otherwise it is only logged.
                                            var oldestRepeat = repeatManager.OldestRepeatNewMinfos(repeat.MonthToExpireDrug);
                                            if (oldestRepeat.IsValid && !expired)
                                            {
                                                logger.Warn(
                                                    "Push script to Qscript queue: Patient={0}, Drug={1}, ScriptNumber={2}, ScriptCode={3}, Status={4}, RepeatsLeft={5}, Expired={6}",
                                                    externalPatientId, drugCode, oldestRepeat.ScriptNumber, oldestRepeat.ScriptCode, oldestRepeat.ScriptStatus, oldestRepeat.RepeatsLeft, expired);

                                                _dispenseIntegrationHelper.QueueMinfosRepeat(oldestRepeat);
                                            }
                                            else
                                            {
                                                logger.Warn("Invalid repeat: ScriptNumber={0}, ScriptCode={1}, Expired={2}",
                                                    oldestRepeat.ScriptNumber, oldestRepeat.ScriptCode, expired);
                                            }

                                        
                                            // Report
                                            var repeatQty = repeatManager.RepeatsLeft(repeat.MonthToExpireDrug);
                                            // Medication text starts empty. cuiDrugName is used
                                            // when the oldest repeat's drug code differs from the
                                            // script's; if the text is still empty, the same test
                                            // is repeated without the repeats-left check.
                                            var scriptMedication = string.Empty;

                                            if (!repeatManager.OldestRepeat(monthToExpireDrug).DrugCode.Equals(drugCode)) 
                                                scriptMedication = repeatManager.cuiDrugName(monthToExpireDrug);
                                            if (string.IsNullOrEmpty(scriptMedication) && !repeatManager.OldestRepeatWithoutCheckRepeat(monthToExpireDrug).DrugCode.Equals(drugCode))
                                                scriptMedication = repeatManager.CuiDrugNameWithoutCheckRepeatLeft(monthToExpireDrug);

                                            // With zero repeats left, the medication text is set
                                            // again from InitScriptMedication, using whether the
                                            // drug is on a med chart, and one row is added to the
                                            // group's report.
                                            if (repeatQty == 0)
                                            {
                                                scriptMedication = repeatManager.InitScriptMedication(repeatManager.IsMedChartByDrugCode(drugCode));
                                                newScriptsNeededReport.AddRow(repeat.PatientFistName, repeat.PatientLastName, drugCode, drugName, balance, repeatQty.ToZ(), scriptMedication);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Closes the connection even if fetching, grouping or queuing threw
                            // part way through.
                            _dispenseIntegrationHelper.CloseDispense();
                        }
                    }
                    else if (_pharConfig.DispensingSystem == DispensingSystem.FredNxt)
                    {
                        // No dispense connection is used here. Each record is serialized back to
                        // JSON and posted alone, and an exception stops the remaining posts and
                        // goes to the outer catch.
                        var fredNXTQscript = GetFredNXTQScriptByPrescriptionIds(prescriptionIds);

                        foreach (var item in fredNXTQscript)
                        {
                            var payload = JsonConvert.SerializeObject(item);
                            FredNXTQQueueManager.PostSCIDToNXTQ(_pharConfig.FredNXTAPIURL, _pharConfig.FredNXTAccessKey, _pharConfig.FredNXTSubscriptionKey, payload);
                        }
                    }
                    else if (_pharConfig.DispensingSystem == DispensingSystem.FredDispensePlus)
                    {
                        var fredDispensePlusScript = GetFredDispensePlusQScriptByPrescriptionIds(prescriptionIds);

                        // Groups by patient number with a result selector. For example, scripts
                        // for patients 5, 5 and 7 make two baskets: one with two scripts and one
                        // with one.
                        foreach (var patientGroup in fredDispensePlusScript.GroupBy(p => p.PatientNumber, p => p, 
                            (key, g) => new { PatientNumber = key, Scripts = g.ToList() }))
                        {
                            List<string> fredOutputFile = new List<string>();

                            // Every script in the basket is sent with packed status "P" and its
                            // own description.
                            var scriptNumbers = new List<ScriptNumberToQueue>();
                            foreach (var item in patientGroup.Scripts)
                            {
                                scriptNumbers.Add(new ScriptNumberToQueue()
                                {
                                    ScriptNumber = item.ScriptNumber,
                                    DrugDescription = item.DrugDescription,
                                    PackedStatus = "P",
                                });
                            }

                            // The patient's names come from the first script in the group; GroupBy
                            // never yields an empty group, so a first script always exists.
                            var scriptRequest = FredDispensePlusService.ScriptManager.CreateBasket(scriptNumbers, fredOutputFile, patientGroup.Scripts.FirstOrDefault()?.PatientLastName,
                                                                patientGroup.Scripts.FirstOrDefault()?.PatientFirstName, patientGroup.PatientNumber);

                            logger.Info("Qscript Request:" + scriptRequest);

                            // Blocks on .Result, so baskets are sent one patient at a time in
                            // group order.
                            var qscriptResult = FredDispensePlusService.ScriptManager.SendBasketCreateRequest(_pharConfig.FredNXTAPIPlusURL, _pharConfig.FredNXTAPIPlusKey, _pharConfig.FredNXTSubscriptionPlusKey, scriptRequest).Result;

                            logger.Info("Qscript Response: " + qscriptResult);
                        }

                    }
                    else if (_pharConfig.DispensingSystem == DispensingSystem.Z)
                    {
                        // Connects before fetching. Each early return below is inside the try, so
                        // CloseDispense still runs, and exceptions are logged here with the IDs
                        // instead of reaching the outer catch.
                        logger.Info("Z QScript start. PrescriptionIds={0}", string.Join(",", prescriptionIds));
                        try
                        {
                            if (!_dispenseIntegrationHelper.ConnectToDispense())
                            {
                                logger.Error("Z QScript aborted: failed to connect to Z dispense");
                                return;
                            }

                            logger.Info("Z QScript connected to dispense");

                            // Null means login or the request returned nothing, which is different
                            // from an empty list; each case gets its own log message.
                            var baseQscript = GetBaseQscriptByPrescriptionIds(prescriptionIds);
                            if (baseQscript == null)
                            {
                                logger.Warn("Z QScript: cloud returned null QScript list for PrescriptionIds={0}", string.Join(",", prescriptionIds));
                                return;
                            }

                            logger.Info("Z QScript cloud returned {0} record(s)", baseQscript.Count);

                            if (baseQscript.Count == 0)
                            {
                                logger.Warn("Z QScript: nothing to dispense. No scripts returned for PrescriptionIds={0}", string.Join(",", prescriptionIds));
                                return;
                            }

                            // Zero or negative numbers and duplicates are dropped. For example,
                            // [12, 0, 12, 15] becomes [12, 15].
                            var scriptNumbers = baseQscript
                                .Select(x => x.ScriptNumber)
                                .Where(x => x > 0)
                                .Distinct()
                                .ToList();

                            logger.Info("Z QScript script numbers from cloud: {0}",
                                scriptNumbers.Count > 0 ? string.Join(",", scriptNumbers) : "(none)");

                            if (scriptNumbers.Count == 0)
                            {
                                logger.Warn("Z QScript: nothing to dispense. All returned script numbers were empty/invalid");
                                return;
                            }

                            // Numbers are mapped to the dispensing system's script IDs. When none
                            // resolve, nothing is dispensed.
                            var scriptIds = _dispenseIntegrationHelper.GetScriptIds(scriptNumbers).ToList();
                            logger.Info("Z QScript resolved script IDs: {0}",
                                scriptIds.Count > 0 ? string.Join(",", scriptIds) : "(none)");

                            if (scriptIds.Count == 0)
                            {
                                logger.Error("Z QScript: cannot resolve script IDs for script numbers: {0}", string.Join(",", scriptNumbers));
                                return;
                            }

                            // A partial match is only a warning. For example, numbers [12, 15]
                            // resolving to one ID still dispenses that one ID.
                            if (scriptIds.Count < scriptNumbers.Count)
                            {
                                logger.Warn("Z QScript: partial script ID resolution. RequestedNumbers={0}, ResolvedIds={1}",
                                    string.Join(",", scriptNumbers), string.Join(",", scriptIds));
                            }

                            logger.Info("Z QScript batch dispensing {0} script id(s)", scriptIds.Count);
                            _dispenseIntegrationHelper.ZApiBatchDispensing(scriptIds);
                            logger.Info("Z QScript batch dispensing completed");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Z QScript failed for PrescriptionIds={0}", string.Join(",", prescriptionIds));
                        }
                        finally
                        {
                            _dispenseIntegrationHelper.CloseDispense();
                        }
                    }
                    else if (_pharConfig.DispensingSystem == DispensingSystem.DWPlus)
                    {
                        // The export folder is required. CreateDirectory creates it when missing
                        // and does nothing when it already exists.
                        if (string.IsNullOrEmpty(_pharConfig.DWQScriptExportFolder))
                        {
                            logger.Error("QScript Export Folder is not configured");
                            return;
                        }

                        Directory.CreateDirectory(_pharConfig.DWQScriptExportFolder);

                        // Numbers are gathered while connected, and the CSV is written only after
                        // the connection is closed in the finally.
                        var scriptNumbers = new List<long>();
                        try
                        {
                            if (_dispenseIntegrationHelper.ConnectToDispense())
                            {
                                var dwQScripts = GetDWScriptByPrescriptionIds(prescriptionIds);
                                foreach (var script in dwQScripts)
                                {
                                    // Unlike NewMinfos, this lookup is narrowed to the record's
                                    // drug code, imported date, generic code and script numbers.
                                    var repeatManager = _dispenseIntegrationHelper.GetRepeatsLeft(script.ExternalPatientId, script.DrugCode, script.PatientImportedDate, script.GenericCode, _turnOnQuickDispense, script.ScriptNumbers);
                                    var expired = repeatManager.HasExpired(script.MonthToExpireDrug);
                                    var repeatQty = repeatManager.RepeatsLeft(script.MonthToExpireDrug);
                                    logger.Info("Repeat left: " + repeatQty);
                                    // With zero repeats left the last repeat is used; otherwise
                                    // the oldest. Either is added only when it is valid and not
                                    // expired, and no duplicates are removed.
                                    if (repeatQty.Equals(0))
                                    {
                                        //Create last Repeat
                                        var repeat = repeatManager.LastRepeat();
                                        if (repeat.IsValid && !expired)
                                        {
                                            scriptNumbers.Add(repeat.ScriptNumber);
                                        }
                                    }
                                    else
                                    {
                                        var repeat = repeatManager.OldestRepeat(script.MonthToExpireDrug);
                                        if (repeat.IsValid && !expired)
                                        {
                                            scriptNumbers.Add(repeat.ScriptNumber);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            _dispenseIntegrationHelper.CloseDispense();
                        }

                        // No file is written when no script qualified, so an earlier file from the
                        // same day is left as it is.
                        if (scriptNumbers.Count > 0)
                        {
                            // One file per calendar day, named with today's date as yyyyMMdd.
                            // WriteAllText replaces it, so a later run that day overwrites an
                            // earlier one.
                            var fileName = string.Format("Quick_Dispense_{0}.CSV", DateTime.Today.ToString("yyyyMMdd"));
                            var fileFullName = string.Format("{0}\\{1}", _pharConfig.DWQScriptExportFolder, fileName);

                            StringBuilder stringBuilder = new StringBuilder();

                            foreach (var scriptNumber in scriptNumbers)
                            {
                                stringBuilder.AppendLine(scriptNumber.ToString());
                            }

                            // One script number per line; Trim removes the final line break, so
                            // the file has no trailing newline.
                            File.WriteAllText(fileFullName, stringBuilder.ToString().Trim());
                            logger.Info(string.Format("a CSV file was exported. Path: {0}", fileFullName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, and does not rethrow.
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the monitor settings from the pharmacy config and overwrites config-fqm.txt under
        /// the startup path with them as JSON. Any error logs only the message and is not rethrown,
        /// so the Fred branch goes on saving even if this write fails.
        /// </summary>
        private void SendConfigToQscriptMonitor()
        {
            try
            {
                var qScriptMonitor = new QScriptMonitorModel();
                qScriptMonitor.FredDataBaseFolder = _pharConfig.FredDataBaseFolder;
                qScriptMonitor.PathForDORPTS = _pharConfig.PathForDORPTS;
                qScriptMonitor.EnhancedDORPTS = _enhanced;

                Guid pharmacyGuid;
                // An unparsable PharmacyGuid leaves the model's PharmacyGuid unset rather than
                // throwing.
                if (Guid.TryParse(_pharConfig.PharmacyGuid, out pharmacyGuid))
                {
                    qScriptMonitor.PharmacyGuid = pharmacyGuid;
                }

                qScriptMonitor.PathToFREDProgram = _pharConfig.FredPakPath;
                // Written as 0 on every call; nothing here reads it back.
                qScriptMonitor.WaitFREDInSeconds = 0;

                string objectStr = JsonConvert.SerializeObject(qScriptMonitor);

                string fqmConfigFile = string.Format("{0}\\{1}\\{2}", Application.StartupPath, FQM_FOLDER, FQM_FILE_CONFIG);
                // Creates the folder first so that WriteAllText does not fail on a first run;
                // creating it when it already exists does nothing.
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, FQM_FOLDER));
                File.WriteAllText(fqmConfigFile, objectStr);
            }
            catch (Exception ex)
            {
                logger.Error("Error RunScriptMonitor: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds one patient number and repeat code found in the Fred branch's first pass and saved in
    /// its second.
    /// </summary>
    internal class RepeatInfo
    {
        public int PatientNumber { get; set; }
        public string RepeatCode { get; set; }
    }
}
