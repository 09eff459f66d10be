/*
 * Pulls patients, doctors and dispensed scripts from the configured pharmacy dispensing system and
 * posts them to a cloud web API. It also exports filtered scripts as a zipped JSON file to S3, and
 * deletes deferred cloud scripts that the dispensing system no longer has as active.
 * HandleDispense reads the incoming message (sqsReponse) and either runs a full import per
 * facility or reloads only the listed patients. Both paths build DTOs and then call the upload
 * methods, which keep SHA-256 hashes in the DBreeze engine to skip records already sent unchanged.
 * Each path opens the shared integration helper with ConnectToDispense and closes it with
 * CloseDispense.
 */
using DBreeze;
using ObvoVo.Helper;
using ObvoVo.Service;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ObvoVo.Models;
using PractiPakPlus.Models;
using PractiPakPlus.Tools;
using System.Data;
using Common.Helper;
using Newtonsoft.Json;
using Common;
using System.Net.Http.Headers;

namespace ObvoVo.Controller
{
    /// <summary>
    /// One instance serves one message: sqsReponse is fixed at construction and read by several
    /// methods, so a different message needs a new controller.
    /// </summary>
    public class DispenseController
    {
        private static Logger logger = LogManager.GetLogger("AlnovioSync");
        private readonly WebApiConfig webApiConfig;
        private readonly OIPharmacyConfigDTO pharConfig;
        /// <summary>
        /// Cmd and Table choose the path and which record kinds get uploaded; Payload carries
        /// PNUMBER/DISPENSECODE entries, on-demand filters and the optional lastMaxDays.
        /// </summary>
        private readonly SQSReponse sqsReponse;
        /// <summary>
        /// Local key-value store holding hashes of uploaded records in the tables "patient",
        /// "doctor" and "script", read and written inside short transactions.
        /// </summary>
        private readonly DBreezeEngine engine;
        /// <summary>
        /// Built once from the pharmacy config and shared by every path below.
        /// </summary>
        private readonly DispenseIntegrationHelper _dispenseIntegrationHelper;
        public DispenseController(WebApiConfig _webApiConfig, DBreezeEngine _engine, OIPharmacyConfigDTO _pharConfig, SQSReponse _sqsReponse)
        {
            webApiConfig = _webApiConfig;
            pharConfig = _pharConfig;
            sqsReponse = _sqsReponse;
            engine = _engine;
            _dispenseIntegrationHelper = new DispenseIntegrationHelper(_pharConfig);
        }

        public void HandleDispense(bool isManual = false)
        {
            try
            {
                // The manual flag only picks the notification type and text; the matching
                // completion notification is sent in the finally block.
                AlnoVioCloudHelper.SendNotification(webApiConfig, isManual ? NotificationType.StartDispenseSyncManual : NotificationType.StartDispenseSyncAuto, isManual ? "Start Dispense Sync from Settings" : "Start Dispense Sync Auto", "");

                logger.Info("Task Dispense System Started...");
                // The same value is computed again for each patient, from the same unchanged
                // payload.
                logger.Info("Dispense script lookback: {0} day(s)", GetScriptLookbackDays());
                // Only import the selected table name
                if (sqsReponse.Cmd == "refresh" && sqsReponse.Table == "patient" && sqsReponse.Payload != null && sqsReponse.Payload.Any(x => x.Key == "PNUMBER"))
                {
                    // A "refresh" of the "patient" table that names at least one PNUMBER reloads
                    // only those patients; any other message runs the full import, where Table
                    // still limits which kinds are uploaded.
                    ReloadPatientsScripts();
                }
                else
                {
                    // ImportPatientsScripts contains no await, so it runs to completion
                    // synchronously inside this call and Wait returns at once.
                    ImportPatientsScripts().Wait();
                }
            }
            catch (Exception ex)
            {
                // Catches failures from either path so the completion notification below still
                // goes out.
                logger.Error(ex.ToString());
            }
            finally
            {
                // Runs after success and failure alike, so the cloud always sees a completed event
                // once a start event was sent.
                AlnoVioCloudHelper.SendNotification(webApiConfig, isManual ? NotificationType.DispenseSyncManualCompleted : NotificationType.DispenseSyncAutoCompleted, isManual ? "Completed Dispense Sync from Settings" : "Completed Dispense Sync Auto", "");
            }
        }

        /// <summary>
        /// Exports the scripts matching the payload filters as a zip with a single data.json entry
        /// and uploads it to S3; the outcome is only logged.
        /// </summary>
        public void UploadDataOnDemand()
        {
            try
            {
                var filters = ScriptOnDemandHelper.ParseFilters(sqsReponse.Payload);
                // "(null)" appears only in the log for absent filters; the filters themselves are
                // passed on unchanged.
                logger.Info("uploadDataOnDemand: facility={0}, patientCode={1}, patientId={2}, scriptNumber={3}, lastMaxDays={4}",
                    ScriptOnDemandHelper.Get(filters, "facilityCode") ?? "(null)",
                    ScriptOnDemandHelper.Get(filters, "patientCode") ?? "(null)",
                    ScriptOnDemandHelper.Get(filters, "patientId") ?? "(null)",
                    ScriptOnDemandHelper.Get(filters, "scriptNumber") ?? "(null)",
                    ScriptOnDemandHelper.Get(filters, "lastMaxDays") ?? "(null)");

                // The connection is closed in the finally block even when the query, the zip or
                // the upload fails.
                _dispenseIntegrationHelper.ConnectToDispense();
                var bundle = _dispenseIntegrationHelper.GetScriptsOnDemand(filters);

                var json = JsonConvert.SerializeObject(bundle, Formatting.Indented);

                // The name carries the local time in ddMMyyyyTHHmmss form, so two exports within
                // the same second get the same name.
                var fileName = "alnoVioDispenseOnDemand_" + DateTime.Now.ToString("ddMMyyyyTHHmmss") + ".zip";
                byte[] data;
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so ms survives the archive's disposal; disposing the
                    // archive writes the zip's closing records, which is why ToArray comes after
                    // this block.
                    using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        var entry = archive.CreateEntry("data.json", CompressionLevel.Optimal);
                        // UTF-8 without a byte order mark, so data.json starts directly with the
                        // JSON text.
                        using (var sw = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                        {
                            sw.Write(json);
                        }
                    }
                    data = ms.ToArray();
                }

                // A new stream over the finished bytes starts at position 0, so the upload reads
                // the whole zip.
                using (var ms = new MemoryStream(data))
                {
                    var key = S3Helper.UploadReportToS3(ms, fileName, "zip");
                    logger.Info("uploadDataOnDemand uploaded to S3: {0}", key);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                _dispenseIntegrationHelper.CloseDispense();
            }
        }

        /// <summary>
        /// Full import: for each distinct facility dispense code it reads patients and their
        /// scripts from the dispensing system, then uploads doctors, patients and scripts for that
        /// facility. Returns the cloud response texts gathered along the way.
        /// </summary>
        private async Task<List<string>> ImportPatientsScripts()
        {
            logger.Info("Import patients and scripts of " + pharConfig.DispensingSystem + " Dispense System");
            _dispenseIntegrationHelper.ConnectToDispense();
            var listStatus = new ConcurrentBag<string>();
            try
            {
                var listFacility = AlnoVioCloudHelper.GetDispensebleFacilityFromCloud(webApiConfig);
                logger.Info("Found " + (listFacility?.Count ?? 0) + " facilities");
                // With a null or empty facility list nothing is queried and an empty list is
                // returned; the finally block still closes the connection.
                if (listFacility == null || !listFacility.Any())
                {
                    logger.Error("Unable to process with dispense because of null or no available facility");
                    return listStatus.ToList();
                }
                // Facilities without a dispense code are ignored, and facilities sharing a code
                // are processed once.
                var listFacilityDispenseCode = listFacility.Where(x => !string.IsNullOrEmpty(x.DispenseCode)).Select(x => x.DispenseCode).Distinct().ToList();
                foreach (var facilityDispenseCode in listFacilityDispenseCode)
                {
                    // The first facility with the code supplies the name used in logs and in the
                    // queue objects built below.
                    var facility = listFacility.FirstOrDefault(x => x.DispenseCode == facilityDispenseCode);
                    logger.Info("Begin query patients of facility " + facility.Name + " with dispense code " + facility.DispenseCode);
                    // Lists are per facility and uploaded after its patient loop, so facilities
                    // already done keep their uploads if a later one throws.
                    var listPatientDTO = new List<PatientDTO>();
                    var listScriptDTO = new List<ScriptDTO>();
                    // Called with the facility's code, an empty string and int.MaxValue; zero rows
                    // skips the facility before allergies are loaded.
                    var patientTable = _dispenseIntegrationHelper.GetPatients(facility.DispenseCode, string.Empty, int.MaxValue);
                    logger.Info("Found " + patientTable.Rows.Count + " patients of facility " + facility.Name);
                    if (patientTable.Rows.Count == 0)
                    {
                        logger.Info("Skip facility " + facility.Name + " because of no patient was found");
                        continue;
                    }
                    // The allergy lookup is loaded once per facility and reused for every patient
                    // row.
                    var dictAllergies = _dispenseIntegrationHelper.LoadAllergies();
                    var listDoctors = new List<DoctorDTO>();
                    foreach (DataRow row in patientTable.Rows.Cast<DataRow>().ToList())
                    {
                        // For these two systems the PALLERGY column is rewritten in place with the
                        // service's result before GetPatientDto reads the row.
                        if (pharConfig.DispensingSystem == DispensingSystem.MedChart || pharConfig.DispensingSystem == DispensingSystem.FredPak)
                        {
                            var allergiesDataService = new AllergiesDataService(dictAllergies, row.ToZ("PALLERGY"));
                            row["PALLERGY"] = allergiesDataService.Allergies;
                            allergiesDataService.Dispose();
                        }
                        var patDto = ImportFromDispensingHelper.GetPatientDto(row, pharConfig.DispensingSystem);
                        // A repeated PatNumber within one facility keeps the first row; later rows
                        // are skipped together with their scripts.
                        if (listPatientDTO.Any(x => x.PatNumber == patDto.PatNumber))
                            continue;
                        if (pharConfig.DispensingSystem == DispensingSystem.FredPak)
                        {
                            // Starting at true means a missing details row gives the same flags as
                            // an active patient: Status true, InHospital false.
                            var inHospital = true;
                            var dataRowDetails = _dispenseIntegrationHelper.GetPatientsDetails(patDto.PatNumber);
                            if (dataRowDetails == null)
                            {
                                logger.Info("Unable to patient details of " + patDto.FirstName + ", " + patDto.LastName + " of " + DispensingSystem.FredPak);
                            }
                            else
                            {
                                var fredPatDet = ImportFromDispensingHelper.LoadPatDet(dataRowDetails);
                                inHospital = fredPatDet.Active == "Y";
                                patDto.Notes = fredPatDet.Notes;
                                // An existing allergy gets the detail allergy appended on a new
                                // line, and the joined text goes through Left(250); an empty one
                                // takes the detail text alone.
                                if (string.IsNullOrEmpty(patDto.Allergy))
                                {
                                    patDto.Allergy = fredPatDet.Allergy.Left(250);
                                }
                                else
                                {
                                    patDto.Allergy = (patDto.Allergy + Environment.NewLine + fredPatDet.Allergy).Left(250);
                                }
                            }

                            // true gives Status true and InHospital false; otherwise Status
                            // follows the configured status flag and InHospital is true. Deceased
                            // is false either way.
                            if (inHospital)
                            {
                                patDto.Status = true;
                                patDto.InHospital = false;
                                patDto.Deceased = false;
                            }
                            else
                            {
                                patDto.Status = pharConfig.FredPakStatusActive;
                                patDto.InHospital = true;
                                patDto.Deceased = false;
                            }
                        }

                        // mark that we have newly imported this patient
                        patDto.NewlyImported = true;

                        if (pharConfig.DispensingSystem == DispensingSystem.FredPak)
                        {
                            // Looks for the patient's photo under the configured path and hands
                            // patDto to the helper.
                            ImportFromDispensingHelper.LocatePatientPhotoForFredPak(pharConfig.FredPakPath, patDto);
                        }

                        // Add doctors data
                        if (patDto.Doctor != null)
                        {
                            // Doctors are collected only when the message names the doctor table
                            // or none; deduping on ExternalCode gives UploadDoctors distinct keys.
                            if (sqsReponse.Table == "doctor" || string.IsNullOrEmpty(sqsReponse.Table))
                            {
                                if (!listDoctors.Any(x => x.ExternalCode == patDto.Doctor.ExternalCode))
                                {
                                    listDoctors.Add(patDto.Doctor);
                                }
                            }
                        }
                        // The patient's own dispense code wins; an empty one falls back to the
                        // facility's code.
                        patDto.DispenseCode = !string.IsNullOrEmpty(patDto.DispenseCode) ? patDto.DispenseCode : facility.DispenseCode;
                        // For these two systems the facility code always replaces the patient's
                        // own.
                        if(pharConfig.DispensingSystem == DispensingSystem.FredPakNXT || pharConfig.DispensingSystem == DispensingSystem.PAS)
                        {
                            patDto.DispenseCode = facility.DispenseCode;
                        }
                        // Added before scripts are loaded, so a patient with no scripts is still
                        // uploaded.
                        listPatientDTO.Add(patDto);

                        // Scripts
                        var patientCode = pharConfig.DispensingSystem == DispensingSystem.ZSystem ? row.ToZ("PatientId") : null;
                        // patientCode is read from the PatientId column for one system only and is
                        // null for the rest; a null table adds no scripts for this patient.
                        var table = _dispenseIntegrationHelper.LoadScriptsDispensed(patDto.PatNumber, GetScriptLookbackDays(), patientCode);
                        if (table != null)
                        {
                            logger.Info("Found " + table.Rows.Count + " scripts of patient " + patDto.FirstName + ", " + patDto.LastName);
                            foreach (DataRow drScript in table.Rows.Cast<DataRow>().ToList())
                            {
                                // The DrugDTO takes its first four fields from the parsed script
                                // and the rest straight from the row's columns.
                                var script = new ScriptDTO(drScript);
                                logger.Info("Script dispensed: Script Number = " + script.SRxno + ", Script Status = " + script.SStatus);
                                var drug = new DrugDTO
                                {
                                    GenericCode = script.SGenCode,
                                    DrugCode = script.SDrugCode,
                                    Description = script.SDrugDesc,
                                    Status = script.SStatus,
                                    DrugName = drScript.ToZ("SDRUGDESC"),
                                    Schedule = drScript.ToZ("SCHEDULE"),
                                    PackSize = drScript.ToI("PACKSIZE"),
                                    APNList = drScript.ToZ("BARCODE"),
                                    Strength = drScript.ToZ("STRENGTH"),
                                };
                                script.SDrug = drug;
                                script.FullNamePatient = patDto.FirstName + " " + patDto.LastName;
                                script.DispensingSystem = pharConfig.DispensingSystem;
                                if (pharConfig.DispensingSystem == DispensingSystem.FredPakNXT)
                                {
                                    // The queue object is given the patient names and the facility
                                    // name, which it does not take from the script row.
                                    script.FredNXTQueue = new Models.FredNXTQueuetDTO(drScript);
                                    script.FredNXTQueue.PatientFirstName = patDto.FirstName;
                                    script.FredNXTQueue.PatientLastName = patDto.LastName;
                                    script.FredNXTQueue.FacilityName = facility.Name;
                                }
                                if (pharConfig.DispensingSystem == DispensingSystem.ZSystem)
                                {
                                    script.ZScript = new ZScriptDTO(drScript);
                                }
                                listScriptDTO.Add(script);
                            }
                        }
                    }
                    // Upload order per facility is doctors, then patients, then scripts; each
                    // returned response text is added to listStatus.
                    if (listDoctors.Any())
                    {
                        var tmpResult = UploadDoctors(listDoctors);
                        listStatus.Add(tmpResult);
                        logger.Info("Import " + listDoctors.Count + " doctors of facility: " + facility.Name + " succeed");
                    }

                    if (listPatientDTO.Any())
                    {
                        // Patients are uploaded only when the message names the patient table or
                        // none, and the facility list update follows the same rule.
                        if (sqsReponse.Table == "patient" || string.IsNullOrEmpty(sqsReponse.Table))
                        {
                            var tmpResult = UploadPatients(listPatientDTO);
                            listStatus.Add(tmpResult);
                            logger.Info("Import " + listPatientDTO.Count + " patients of facility: " + facility.Name + " succeed");

                            // The number list covers every patient read in this run, including
                            // those UploadPatients skips as unchanged, so the cloud gets the
                            // facility's full membership.
                            var listPatientNumbers = listPatientDTO.Select(x => x.PatNumber).Distinct().ToList();
                            UpdateFacilityPatientList(facilityDispenseCode, listPatientNumbers);
                            logger.Info("Update patients list of facility: " + facility.Name + " succeed");
                        }
                    }

                    if (listScriptDTO.Any())
                    {
                        // Scripts are uploaded only when the message names the script table or
                        // none.
                        if (sqsReponse.Table == "script" || string.IsNullOrEmpty(sqsReponse.Table))
                        {
                            var tmpResult = UploadScripts(listScriptDTO);
                            listStatus.Add(tmpResult);
                            logger.Info("Import " + listScriptDTO.Count + " scripts of facility: " + facility.Name + " succeed");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining facilities; uploads already made for earlier
                // facilities stand.
                logger.Error(ex.ToString());
            }
            finally
            {
                // Closes the connection opened at the start of this method.
                _dispenseIntegrationHelper.CloseDispense();
            }
            return listStatus.ToList();
        }

        /// <summary>
        /// Reloads only the patients named by PNUMBER entries in the payload, with their scripts
        /// and doctors, and uploads them together. Returns error messages for patients that could
        /// not be read plus the cloud response texts.
        /// </summary>
        private List<string> ReloadPatientsScripts()
        {
            logger.Info("Reload patient and scripts of patient in " + pharConfig.DispensingSystem + " Dispense System");
            var listStatus = new List<string>();
            _dispenseIntegrationHelper.ConnectToDispense();
            try
            {
                // Each PNUMBER entry is one patient; a repeated number is read and uploaded again.
                var listPatients = sqsReponse.Payload.Where(x => x.Key == "PNUMBER").ToList();
                // DISPENSECODE is needed for the lookup on one system and otherwise only serves as
                // the fallback dispense code.
                var dispensecode = sqsReponse.Payload.FirstOrDefault(x => x.Key == "DISPENSECODE");
                if (listPatients.Any())
                {
                    var listPatientDTO = new List<PatientDTO>();
                    var listScriptDTO = new List<ScriptDTO>();
                    foreach (var patientNumber in listPatients)
                    {
                        DataRow dataRow = null;
                        // With an absent or empty DISPENSECODE the lookup is skipped and dataRow
                        // stays null, so the patient is then also reported as not found below.
                        if (pharConfig.DispensingSystem == DispensingSystem.Aquarius)
                        {
                            if (!string.IsNullOrEmpty(dispensecode.Value))
                                dataRow = _dispenseIntegrationHelper.GetPatient(Convert.ToInt32(patientNumber.Value), dispensecode.Value);
                            else
                            {
                                logger.Error("Please enter DISPENSECODE for Patient have PNUMBER is [" + patientNumber.Value + "] with Dispense is Aquarius Web Service]");
                                listStatus.Add("Please enter DISPENSECODE for Patient have PNUMBER is [" + patientNumber.Value + "] with Dispense is Aquarius Web Service]");
                            }
                        }
                        else
                        {
                            // Convert.ToInt32 throws on a non-numeric value; the catch then ends
                            // the whole reload, and since uploads run after the loop, nothing is
                            // uploaded.
                            dataRow = _dispenseIntegrationHelper.GetPatient(Convert.ToInt32(patientNumber.Value), "");
                        }
                        if (dataRow != null)
                        {
                            // Unlike the import, the allergy lookup is loaded again for each
                            // patient.
                            var dictAllergies = _dispenseIntegrationHelper.LoadAllergies();

                            if (pharConfig.DispensingSystem == DispensingSystem.MedChart || pharConfig.DispensingSystem == DispensingSystem.FredPak)
                            {
                                var allergiesDataService = new AllergiesDataService(dictAllergies, dataRow.ToZ("PALLERGY"));
                                dataRow["PALLERGY"] = allergiesDataService.Allergies;
                                allergiesDataService.Dispose();
                            }

                            var patDto = ImportFromDispensingHelper.GetPatientDto(dataRow, pharConfig.DispensingSystem);
                            FredPatDet fredPatDet = null;
                            // Here the flags change only when a details row exists; without one
                            // they stay as GetPatientDto set them.
                            if (pharConfig.DispensingSystem == DispensingSystem.FredPak)
                            {
                                var dataRowDetails = _dispenseIntegrationHelper.GetPatientsDetails(patDto.PatNumber);
                                if (dataRowDetails != null)
                                {
                                    fredPatDet = ImportFromDispensingHelper.LoadPatDet(dataRowDetails);

                                    if (fredPatDet.Active == "Y")
                                    {
                                        patDto.Status = true;
                                        patDto.InHospital = false;
                                        patDto.Deceased = false;
                                    }
                                    else
                                    {
                                        // Same rule as the import: an inactive patient's Status
                                        // follows the configured status flag.
                                        if (pharConfig.FredPakStatusActive)
                                        {
                                            patDto.Status = true;
                                        }
                                        else
                                        {
                                            patDto.Status = false;
                                        }
                                        patDto.InHospital = true;
                                        patDto.Deceased = false;
                                    }
                                    patDto.Notes = fredPatDet.Notes;
                                    if (string.IsNullOrEmpty(patDto.Allergy))
                                    {
                                        patDto.Allergy = fredPatDet.Allergy.Left(250);
                                    }
                                    else
                                    {
                                        patDto.Allergy = (patDto.Allergy + Environment.NewLine + fredPatDet.Allergy).Left(250);
                                    }
                                }
                            }
                            // mark that we have newly imported this patient
                            patDto.NewlyImported = true;

                            if (pharConfig.DispensingSystem == DispensingSystem.FredPak)
                            {
                                ImportFromDispensingHelper.LocatePatientPhotoForFredPak(pharConfig.FredPakPath, patDto);
                            }

                            // Add doctors data
                            if (patDto.Doctor != null)
                            {
                                // Each doctor is sent at once, one request per patient, without
                                // the Table filter or the hash check used by UploadDoctors;
                                // non-empty responses are kept.
                                var tmpStatus = UploadDoctor(patDto.Doctor);
                                if (!string.IsNullOrEmpty(tmpStatus))
                                {
                                    listStatus.Add(tmpStatus);
                                }
                            }
                            // Falls back to the payload's DISPENSECODE value instead of a facility
                            // code.
                            patDto.DispenseCode = !string.IsNullOrEmpty(patDto.DispenseCode) ? patDto.DispenseCode : dispensecode.Value;
                            listPatientDTO.Add(patDto);

                            // Scripts
                            var patientCode = pharConfig.DispensingSystem == DispensingSystem.ZSystem ? dataRow.ToZ("PatientId") : null;
                            // Same lookback as the import, but no system-specific queue or ZScript
                            // objects are attached to these scripts.
                            var table = _dispenseIntegrationHelper.LoadScriptsDispensed(patDto.PatNumber, GetScriptLookbackDays(), patientCode);
                            if (table != null)
                            {
                                foreach (DataRow drScript in table.Rows.Cast<DataRow>().ToList())
                                {
                                    var script = new ScriptDTO(drScript);
                                    var drug = new DrugDTO
                                    {
                                        GenericCode = script.SGenCode,
                                        DrugCode = script.SDrugCode,
                                        Description = script.SDrugDesc,
                                        Status = script.SStatus,
                                        DrugName = drScript.ToZ("SDRUGDESC"),
                                        Schedule = drScript.ToZ("SCHEDULE"),
                                        PackSize = drScript.ToI("PACKSIZE"),
                                        APNList = drScript.ToZ("BARCODE"),
                                        Strength = drScript.ToZ("STRENGTH"),
                                    };
                                    script.SDrug = drug;
                                    script.FullNamePatient = patDto.FirstName + " " + patDto.LastName;
                                    script.DispensingSystem = pharConfig.DispensingSystem;
                                    listScriptDTO.Add(script);
                                }
                            }
                        }
                        else
                        {
                            // A patient that cannot be read is reported both in the log and in the
                            // returned list.
                            logger.Error("Patient have PNUMBER is [" + patientNumber.Value + "] not found in [" + pharConfig.DispensingSystem.ToString() + "]");
                            listStatus.Add("Patient have PNUMBER is [" + patientNumber.Value + "] not found in [" + pharConfig.DispensingSystem.ToString() + "]");
                        }
                    }
                    // Patients and then scripts are uploaded once for all listed patients; the
                    // facility patient list is not updated on this path.
                    if (listPatientDTO.Any())
                    {
                        var patientResult = UploadPatients(listPatientDTO);
                        if (!string.IsNullOrEmpty(patientResult))
                        {
                            listStatus.Add(patientResult);
                        }
                        logger.Info("Reload patient succeed!");
                    }
                    if (listScriptDTO.Any())
                    {
                        var scriptResult = UploadScripts(listScriptDTO);
                        if (!string.IsNullOrEmpty(scriptResult))
                        {
                            listStatus.Add(scriptResult);
                        }
                        logger.Info("Reload scripts succeed!");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                _dispenseIntegrationHelper.CloseDispense();
            }
            return listStatus;
        }

        /// <summary>
        /// Returns the script lookback in days: the first payload entry named lastMaxDays, in any
        /// letter case, wins if it is a positive integer, capped at 365; otherwise the configured
        /// default.
        /// </summary>
        private int GetScriptLookbackDays()
        {
            // The configured value is returned as is and is not capped; 365 is used only when
            // there is no config.
            var fallback = pharConfig != null ? pharConfig.MaxDaysToCheckScript : 365;
            if (sqsReponse.Payload == null)
            {
                return fallback;
            }

            foreach (var item in sqsReponse.Payload)
            {
                // Only the first lastMaxDays entry counts, because both branches below return.
                if (!string.Equals(item.Key, "lastMaxDays", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // " 45 " is trimmed and gives 45; "abc", "0" and "-3" all give the fallback.
                if (!int.TryParse((item.Value ?? string.Empty).Trim(), out var parsed) || parsed <= 0)
                {
                    return fallback;
                }
                // "500" gives 365, and "365" stays 365.
                return parsed > 365 ? 365 : parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Uploads only the patients whose JSON hash differs from the one stored under their
        /// PatNumber, in one request, and stores the new hashes after a successful send. Returns
        /// the response text.
        /// </summary>
        private string UploadPatients(List<PatientDTO> patients)
        {
            var errors = new StringBuilder();
            try
            {
                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/patients/add");
                var uploadList = new List<PatientDTO>();
                var cacheHash = new Dictionary<string, string>();
                using (var tx = engine.GetTransaction())
                {
                    // Loads the whole patient cache into memory: PatNumber text mapped to the
                    // Base64 SHA-256 of that patient's JSON.
                    var cache = tx.SelectForward<string, string>("patient").ToDictionary(t => t.Key, t => t.Value);
                    foreach (var item in patients)
                    {
                        var patientJson = JsonConvert.SerializeObject(item);
                        // The hash covers the whole serialized DTO, so a change to any property,
                        // status flags included, causes a re-upload.
                        var hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(patientJson)));
                        if (cache.ContainsKey(item.PatNumber.ToString()))
                        {
                            if (cache[item.PatNumber.ToString()] == hash)
                            {
                                logger.Info("Skipping uploading Patient: " + item.FirstName + " " + item.LastName + " as it had already been uploaded before");
                                continue;
                            }
                        }
                        // The old entry is removed and committed before sending, so a failed
                        // upload leaves no hash and the patient is sent again next run.
                        tx.RemoveKey<string>("patient", item.PatNumber.ToString());
                        uploadList.Add(item);
                        // With a repeated PatNumber both copies are uploaded, but only the first
                        // copy's hash is stored.
                        if (!cacheHash.ContainsKey(item.PatNumber.ToString()))
                            cacheHash.Add(item.PatNumber.ToString(), hash);
                    }
                    tx.Commit();
                }
                if (uploadList.Any())
                {
                    var patientsJson = JsonConvert.SerializeObject(uploadList);
                    logger.Info("Upload Patient Request: " + patientsJson);
                    string responseString = String.Empty;
                    var rtn = AlnoVioCloudHelper.SendMessageToCloud(webApiConfig, url, "", patientsJson, out responseString);
                    logger.Info("Upload Patient Response: " + responseString);
                    // New hashes are written only when the send reports success.
                    if (rtn)
                    {
                        logger.Info(responseString);
                        using (var tx = engine.GetTransaction())
                        {
                            foreach (var key in cacheHash)
                            {
                                tx.Insert("patient", key.Key, key.Value);
                            }
                            tx.Commit();
                        }
                    }
                    else
                    {
                        foreach (var patient in uploadList)
                        {
                            logger.Warn("Failed to upload Patient [" + patient.FirstName + " " + patient.LastName + "]");
                        }
                    }
                    // The response text is returned on success and on failure, and callers keep it
                    // as status.
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        errors.AppendLine(responseString);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged; the returned text then holds whatever was appended
                // before it.
                logger.Error(ex.ToString());
            }
            return errors.ToString();
        }

        /// <summary>
        /// Posts the facility's complete list of patient numbers; an empty list sends nothing and
        /// returns an empty string.
        /// </summary>
        private string UpdateFacilityPatientList(string dispenseCode, List<long> patNumbers)
        {
            StringBuilder errors = new StringBuilder();
            string message = "";
            try
            {
                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/facility/update-patients");
                if (patNumbers.Any())
                {
                    // The anonymous object serializes to {"dispenseCode": ..., "patNumbers":
                    // [...]} with those property names.
                    string requestString = JsonConvert.SerializeObject(new
                    {
                        dispenseCode,
                        patNumbers
                    });
                    logger.Info("Update Facility's patients request: " + requestString);
                    var rtn = AlnoVioCloudHelper.SendMessageToCloud(webApiConfig, url, "", requestString, out message);
                    logger.Info("Update Facility's patients Response: " + message);
                    // A failed send is logged at Info level only; the response text is still
                    // returned.
                    if (!rtn)
                    {
                        logger.Info("Failed to update patient list of facility: " + dispenseCode);
                    }
                    if (!string.IsNullOrEmpty(message))
                    {
                        errors.AppendLine(message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return errors.ToString();
        }

        /// <summary>
        /// Uploads scripts not seen before in batches of 100, oldest dispense date first, storing
        /// each successful batch's hashes and sending one notification if any batch succeeded.
        /// Returns all response texts.
        /// </summary>
        private string UploadScripts(List<ScriptDTO> scripts)
        {
            StringBuilder errors = new StringBuilder();
            try
            {
                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/scripts/add");
                int syncedNumber = 0;
                // Ordering by SDispDate means earlier scripts go in earlier batches.
                var ordered = scripts.OrderBy(x => x.SDispDate);
                var uploadList = new List<ScriptDTO>();
                var cacheHash = new Dictionary<string, ScriptDTO>();
                using (var tx = engine.GetTransaction())
                {
                    // The script cache is keyed by the hash itself, with the same text as value; a
                    // changed script gets a new key and the old key is kept.
                    var cache = tx.SelectForward<string, string>("script").ToDictionary(t => t.Key, t => t.Value);
                    foreach (var item in ordered)
                    {
                        var scriptJson = JsonConvert.SerializeObject(item);
                        var scriptHash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(scriptJson)));
                        if (cache.ContainsKey(scriptHash))
                        {
                            logger.Info("Skipping uploading Script: " + item.SRxno + " as it had already been uploaded before");
                            continue;
                        }
                        uploadList.Add(item);
                        // Scripts with identical JSON in one call are all uploaded, but only one
                        // hash entry is kept.
                        if (!cacheHash.ContainsKey(scriptHash))
                            cacheHash.Add(scriptHash, item);
                    }
                }
                // 250 pending scripts go as batches of 100, 100 and 50; a failed batch is not
                // retried in this run but, with no stored hash, is sent again next run.
                while (uploadList.Any())
                {
                    var list = uploadList.Take(100).ToList();
                    string json = JsonConvert.SerializeObject(list);
                    logger.Info("Upload Scripts JSON: " + json);
                    string response = "";
                    var rtn = AlnoVioCloudHelper.SendMessageToCloud(webApiConfig, url, "", json, out response);
                    if (rtn)
                    {
                        syncedNumber += list.Count;
                        logger.Info(response);
                        using (var tx = engine.GetTransaction())
                        {
                            // Only hashes whose script is in the current batch are stored, so
                            // earlier successful batches stay cached even if a later one fails.
                            foreach (var key in cacheHash.Where(x => list.Contains(x.Value)))
                            {
                                tx.Insert("script", key.Key, key.Key);
                            }
                            tx.Commit();
                        }
                    }
                    else
                    {
                        logger.Error("Upload Scripts: " + json);
                        foreach (var script in list)
                        {
                            logger.Warn("Failed to upload Script [" + script.SRxno + "]");
                        }
                    }
                    // Responses from every batch, successful or not, are added one line each.
                    if (!string.IsNullOrEmpty(response))
                    {
                        errors.AppendLine(response);
                    }
                    uploadList = uploadList.Skip(100).ToList();
                }
                // A single upload notification is sent for the whole call, and only if at least
                // one batch succeeded.
                if (syncedNumber > 0)
                {
                    AlnoVioCloudHelper.SendNotification(webApiConfig, NotificationType.UploadScript, "", "");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

            return errors.ToString();
        }

        /// <summary>
        /// Sends a single doctor through the SendMessageToCloud overload that also takes the table
        /// name and the engine; no hash check is made in this method. Returns the response text or
        /// an empty string.
        /// </summary>
        private string UploadDoctor(DoctorDTO doctor)
        {
            try
            {
                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/doctor/add");
                var doctorJson = JsonConvert.SerializeObject(doctor);
                var status = "";
                var rtn = AlnoVioCloudHelper.SendMessageToCloud("doctor", engine, webApiConfig, url, "", doctorJson, out status);

                if (rtn)
                {
                    logger.Info(status);
                }
                else
                {
                    logger.Warn("Failed to upload Doctor [" + doctor.Firstname + " " + doctor.Lastname + "]");
                }
                if (!string.IsNullOrEmpty(status))
                {
                    return status;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Same hash-cache scheme as UploadPatients, keyed by ExternalCode in the doctor table,
        /// with all changed doctors sent in one request. Returns the response text or an empty
        /// string.
        /// </summary>
        private string UploadDoctors(List<DoctorDTO> doctors)
        {
            try
            {
                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/doctors/add");
                var uploadList = new List<DoctorDTO>();
                var cacheHash = new Dictionary<string, string>();
                using (var tx = engine.GetTransaction())
                {
                    var cache = tx.SelectForward<string, string>("doctor").ToDictionary(t => t.Key, t => t.Value);
                    foreach (var item in doctors)
                    {
                        var doctorJson = JsonConvert.SerializeObject(item);
                        var hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(doctorJson)));
                        if (cache.ContainsKey(item.ExternalCode) && cache[item.ExternalCode] == hash)
                        {
                            logger.Info("Skipping uploading Doctor: " + item.Firstname + " " + item.Lastname + " as it had already been uploaded before");
                            continue;
                        }
                        tx.RemoveKey<string>("doctor", item.ExternalCode);
                        uploadList.Add(item);
                        // Add throws on a repeated ExternalCode, before Commit runs, and the catch
                        // then returns an empty string; ImportPatientsScripts dedupes on
                        // ExternalCode before calling.
                        cacheHash.Add(item.ExternalCode, hash);
                    }
                    tx.Commit();
                }
                if (uploadList.Any())
                {
                    var doctorsJson = JsonConvert.SerializeObject(uploadList);
                    var status = "";

                    // New hashes are stored only when the send reports success.
                    var rtn = AlnoVioCloudHelper.SendMessageToCloud(webApiConfig, url, "", doctorsJson, out status);
                    if (rtn)
                    {
                        logger.Info(status);
                        using (var tx = engine.GetTransaction())
                        {
                            foreach (var key in cacheHash)
                            {
                                tx.Insert("doctor", key.Key, key.Value);
                            }
                            tx.Commit();
                        }
                    }
                    else
                    {
                        foreach (var doctor in uploadList)
                        {
                            logger.Warn("Failed to upload Doctor [" + doctor.Firstname + " " + doctor.Lastname + "]");
                        }
                    }
                    // The response text is returned whether or not the send succeeded.
                    if (!string.IsNullOrEmpty(status))
                    {
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Logs in again on each call and fetches all deferred scripts with one GET. Any exception
        /// logs only its message and yields an empty list.
        /// </summary>
        private async Task<IEnumerable<ScriptTrackingResponse>> GetDeferredScriptsFromCloud()
        {
            try
            {
                var loginController = new LoginController(webApiConfig);
                var token = loginController.ReLogin();
                if (token == null || string.IsNullOrWhiteSpace(token.token))
                {
                    logger.Error("Re-login with Alnovio Cloud failed!");
                    return new List<ScriptTrackingResponse>();
                }
                using (var client = new System.Net.Http.HttpClient())
                {
                    if (!string.IsNullOrWhiteSpace(token.token))
                    {
                        client.DefaultRequestHeaders.Clear();
                        // The token is sent as the raw Authorization header value, with no scheme
                        // in front.
                        client.DefaultRequestHeaders.Add("Authorization", token.token);
                    }

                    var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/scripts/deferred");

                    var queryString = new Dictionary<string, string>();
                    queryString.Add("page", "1");
                    // Page 1 with a page size of int.MaxValue asks for every deferred script in a
                    // single page.
                    queryString.Add("pageSize", int.MaxValue.ToString());
                    var response = await client.GetAsync(url + "?" + string.Join("&", queryString.Select(x => string.Format("{0}={1}", x.Key, x.Value))));

                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<BaseMultipleResponse<ScriptTrackingResponse>>(content);
                    // The Data list may be null; VerifyDeferredScripts checks for that before
                    // using it.
                    return result.Data;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
            return new List<ScriptTrackingResponse>();
        }

        /// <summary>
        /// Posts the given script numbers for deletion as {"script_numbers": [...]}. Exceptions are
        /// not caught here and reach the per-chunk catch in VerifyDeferredScripts; a failed login
        /// only logs and returns.
        /// </summary>
        private async Task RemoveScripts(List<long> scriptNumbers)
        {
            var loginController = new LoginController(webApiConfig);
            var token = loginController.ReLogin();
            if (token == null || string.IsNullOrWhiteSpace(token.token))
            {
                logger.Error("Re-login with Alnovio Cloud failed!");
                return;
            }
            using (var client = new System.Net.Http.HttpClient())
            {
                if (!string.IsNullOrWhiteSpace(token.token))
                {
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", token.token);
                }

                var url = string.Format("{0}/{1}", webApiConfig.URL, "api/dispense/scripts/delete");
                var data = new
                {
                    script_numbers = scriptNumbers
                };
                var json = JsonConvert.SerializeObject(data);
                var buffer = Encoding.UTF8.GetBytes(json);
                // The JSON bytes are wrapped in a stream with an explicit length and an
                // application/json content type.
                using (var content = new System.Net.Http.StreamContent(new MemoryStream(buffer)))
                {
                    content.Headers.ContentLength = buffer.Length;
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var response = await client.PostAsync(url, content);
                    var result = await response.Content.ReadAsStringAsync();
                    // Success logs the response body; any other status logs it as an error, and
                    // nothing is thrown either way.
                    if (response.IsSuccessStatusCode)
                    {
                        logger.Info("Removed scripts: " + result);
                        return;
                    }
                    logger.Error("Failed to remove scripts: " + result);
                }
            }
        }

        /// <summary>
        /// Deletes from the cloud each deferred script that the dispensing system no longer reports
        /// as an existing active script, checking ten numbers at a time.
        /// </summary>
        public async Task VerifyDeferredScripts()
        {
            var scriptTrackingResponse = await GetDeferredScriptsFromCloud();
            if (scriptTrackingResponse!= null && scriptTrackingResponse.Any())
            {
                var scriptNumbers = scriptTrackingResponse.Select(x => x.ScriptNumber).ToList();

                // The dispensing system is connected only when there are deferred scripts to
                // check.
                _dispenseIntegrationHelper.ConnectToDispense();

                while (scriptNumbers.Any())
                {
                    // 25 numbers are checked as chunks of 10, 10 and 5.
                    var chunkScriptNumbers = scriptNumbers.Take(10).ToList();
                    try
                    {
                        var existingScripts = _dispenseIntegrationHelper.GetExistingActiveScriptNumbers(chunkScriptNumbers);
                        
                        // Any number in the chunk that is not among the existing active numbers is
                        // removed from the cloud.
                        var notDispenseScripts = chunkScriptNumbers.Where(x => !existingScripts.Contains(x)).ToList();

                        if (notDispenseScripts.Any())
                        {
                            await RemoveScripts(notDispenseScripts);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing chunk is logged and skipped, and the loop goes on with the
                        // next chunk.
                        logger.Error(ex.Message);
                    }
                    scriptNumbers = scriptNumbers.Skip(10).ToList();
                }

                // Closed once, after every chunk has been handled.
                _dispenseIntegrationHelper.CloseDispense();
            }
        }
    }
}
