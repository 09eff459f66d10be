/*
 * Pushes one pharmacy's locally stored records to a cloud web API. A queued message's Table, Cmd
 * and Payload choose between a full cascade upload, a single-table upload and a patient refresh.
 * HandleAlnoVioSync is the entry point: it resolves the pharmacy GUID, dispatches to
 * UploadPharmacy, ReloadCollection or UploadCollection, optionally runs the FredNXT sync, and
 * always sends a completion notification. The full upload walks pharmacy, facilities, patients,
 * foils, prescriptions and med changes, then doctors. Each record is serialized with a
 * pharmacy-prefixed id, gets extra foreign-key fields spliced onto its JSON where needed, and is
 * passed to AlnoVioCloudHelper.SendMessageToCloud. Most methods catch and log their own exceptions
 * rather than rethrowing, so failures show up in the log instead of reaching the caller.
 */
using Castle.ActiveRecord;
using DBreeze;
using ObvoVo.Helper;
using ObvoVo.Models;
using ObvoVo.SQSMessage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PractiPakPlus.DatabaseModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoVo.Controller
{
    /// <summary>
    /// Holds the configuration, the queued message and the storage engine one sync run needs. The
    /// fields are set once in the constructor and shared by every upload method, whose behaviour
    /// depends on sqsReponse.Table, Cmd and Payload.
    /// </summary>
    public class AlnoVioSyncController
    {
        /// <summary>
        /// NLog object
        /// </summary>
        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        /// <summary>
        /// NLog object
        /// </summary>
        private Logger alpacaLogger = LogManager.GetLogger("Alpaca");

        /// <summary>
        /// web api config
        /// </summary>
        private readonly Helper.WebApiConfig webApiConfig;

        /// <summary>
        /// SQS Reponse
        /// </summary>
        private readonly SQSReponse sqsReponse;

        /// <summary>
        /// Pharmacy config
        /// </summary>
        private readonly OIPharmacyConfigDTO pharConfig;

        /// <summary>
        /// Dbreeze
        /// </summary>
        private readonly DBreezeEngine engine;

        /// <summary>
        /// FredNXT config
        /// </summary>
        private FredNXTConfig fredConfig;

        /// <summary>
        /// Stores the given references as they are, with no validation, so a bad value only shows
        /// up when a method first uses it.
        /// </summary>
        public AlnoVioSyncController(Helper.WebApiConfig _config, DBreezeEngine _engine, OIPharmacyConfigDTO _pharConfig, SQSReponse _sqsReponse, FredNXTConfig _fredConfig)
        {
            this.webApiConfig = _config;
            this.sqsReponse = _sqsReponse;
            this.pharConfig = _pharConfig;
            this.engine = _engine;
            // fredConfig may be null; HandleAlnoVioSync checks for null before touching it and
            // skips the FredNXT step in that case.
            this.fredConfig = _fredConfig;
        }

        /// <summary>
        /// Handle AlnoVio Sync
        /// **********************************
        /// ALL EXCEPTIONS ARE HANDLED 
        /// SHOULD NOT BE A CASE WHERE ERRORS/EXCEPTIONS ARE RETURNED
        /// **********************************
        /// </summary>
        public async void HandleAlnoVioSync()
        {
            // Collects short status lines for the final notification. Whatever path is taken, the
            // finally block sends them, so the admin sees a success, a pharmacy-not-found or a
            // failure line. The FredNXT step adds nothing to this list.
            List<string> listNotifications = new List<string>();

            // Because the method is async void, a caller gets no task to await and regains control
            // at the first incomplete await. This catch is what keeps exceptions, including those
            // thrown after the await below, from leaving the method.
            try
            {
                // The start notification is sent inside the try, so if it throws, the run goes
                // straight to the catch and no upload happens.
                AlnoVioCloudHelper.SendNotification(webApiConfig, NotificationType.StartDataMigration, "Start Data Migration Process", "");

                logger.Info("Task Alnovio Sync Data to Alnovio.App Started...");

                // new Guid() is Guid.Empty; both branches below overwrite it before it is used.
                Guid pharmacyGuid = new Guid();

                // When PHARMACYGUID is absent, FirstOrDefault over key-value pairs yields a
                // default pair whose Value is null. The empty check below treats that the same as
                // a blank value and falls back to the config GUID.
                KeyValuePair<string, string> pharmacyGuidPair = sqsReponse.Payload.FirstOrDefault(x => x.Key == "PHARMACYGUID");

                // Get pharmacy guid from message or from config file 
                if (!string.IsNullOrEmpty(pharmacyGuidPair.Value))
                {
                    // The Guid constructor throws FormatException on a malformed string; that
                    // lands in the catch and is reported as a failed sync.
                    pharmacyGuid = new Guid(pharmacyGuidPair.Value);
                }
                else
                {
                    pharmacyGuid = new Guid(this.pharConfig.PharmacyGuid);
                }

                // A null result means the GUID is unknown locally. No upload runs, but the FredNXT
                // step below still does.
                PractiPakPlus.DatabaseModels.Pharmacy pharmacy = PractiPakPlus.DatabaseModels.Pharmacy.FindByGuid(pharmacyGuid);

                if (pharmacy != null)
                {
                    // The mode is picked in order. No Table means a full cascade upload. Otherwise
                    // a Cmd of exactly "refresh" (case-sensitive) reloads patients, and any other
                    // Cmd uploads the one named table. Example: Table "doctor" with Cmd "upload"
                    // goes to UploadCollection.
                    if (string.IsNullOrEmpty(sqsReponse.Table))
                    {
                        // mode upload alnovio
                        this.UploadPharmacy(pharmacy);
                    }
                    else if (sqsReponse.Cmd == "refresh")
                    {
                        // mode refresh from alnovio web admin
                        this.ReloadCollection(pharmacy);
                    }
                    else
                    {
                        // mode upload data for each table
                        this.UploadCollection(pharmacyGuid);
                    }

                    logger.Info("Processed sync data for a pharmacy is done!");

                    // This success line is added even when the chosen upload logged errors,
                    // because those methods catch their own exceptions and return normally.
                    listNotifications.Add("Process sync data for pharmacy is done!");
                }
                else
                {
                    // A missing pharmacy is reported as a message, not thrown, so execution
                    // continues to the FredNXT step.
                    logger.Error("Pharmacy not found!, Please double-check again config PharmacyGuid");

                    listNotifications.Add("Pharmacy not found!, Please double-check again config PharmacyGuid");
                }

                // The FredNXT sync runs whether or not the pharmacy was found; a null config or
                // EnableUpload set to false skips it.
                if (fredConfig != null && fredConfig.EnableUpload)
                {
                    logger.Info("[FredNXT] Start Processed FredNXT sync data!");

                    // InitDatabase(false) must succeed before the FredNXT controller runs; on
                    // failure only an error is logged and the last-check time is left as it was.
                    if (!PractiPakPlus.DatabaseModels.Services.DBConfigService.InitDatabase(false))
                    {
                        logger.Error("[FredNXT] Unable to connect to local database. Please check dbconfig.xml");
                    }
                    else
                    {
                        FredNXTSyncController fredNXTSyncController = new FredNXTSyncController(fredConfig);

                        // The stored last-check time is handed to TryRunAutoSync. It advances to
                        // DateTime.Now (local time) only when the sync reports success, so after a
                        // failed run the next call passes the same earlier time again.
                        var fredNXTLastCheck = DataSettingsManager.GetFredNXTLastCheck();

                        // The await returns control to the caller of this async void method until
                        // the FredNXT sync finishes; the rest of the method runs afterwards.
                        bool successAutoSync = await fredNXTSyncController.TryRunAutoSync(fredNXTLastCheck);

                        if (successAutoSync)
                            DataSettingsManager.SetFredNXTLastCheck(DateTime.Now);
                    }

                    logger.Info("[FredNXT] End Processed FredNXT sync data!");
                }
                else
                {
                    logger.Info("[FredNXT] Skipped FredNXT sync (FredNXTEnableUpload is false)");
                }

            }
            catch (Exception e)
            {
                // Logs the full exception text, but only its Message goes into the notification.
                logger.Error(e.ToString());

                listNotifications.Add("Process sync data for pharmacy is failed!, Error : " + e.Message);
            }
            finally
            {
                // Sent from finally so the completion notice goes out on success, not-found and
                // failure alike, with the collected lines joined by Environment.NewLine as its
                // details.
                AlnoVioCloudHelper.SendNotification(webApiConfig, NotificationType.DataMigrationComplete, "Data Migration Process Completed", string.Join(Environment.NewLine, listNotifications));
            }
        }

        /// <summary>
        /// Upload Data Pharmacy Collection
        /// </summary>
        /// <param name="pharmacyGuid">GUID of Pharmacy</param>
        public void UploadCollection(Guid pharmacyGuid)
        {
            // Uploads every record of the one table named in sqsReponse.Table, reshaping each
            // through a JObject. The URL uses the table name exactly as received, while the switch
            // matches it lowercased. For example, Table "Doctor" matches case "doctor" and posts
            // to {URL}/external/api/Doctor/add. An unrecognised table leaves the list empty, so
            // only the no-data message is logged.
            try
            {
                // Pharmacy Entities
                List<ActiveRecordBase> entities = new List<ActiveRecordBase>();

                // URL endpoint like as : http://[host_web_api]/external/api/pharmacy/add.
                string URLEndPoint = webApiConfig.URL + "/external/api/" + sqsReponse.Table + "/add";

                // look up table to be updated
                switch (sqsReponse.Table.ToLower())
                {
                    // FindByGuid returns a single record, so it is added with Add rather than
                    // AddRange.
                    case "pharmacy":

                        entities.Add(PractiPakPlus.DatabaseModels.Pharmacy.FindByGuid(pharmacyGuid));

                        break;

                    case "facility":

                        entities.AddRange(PractiPakPlus.DatabaseModels.Facility.FindFacilityByPharmacy(pharmacyGuid));

                        break;

                    case "patient":

                        entities.AddRange(PractiPakPlus.DatabaseModels.Patient.FindByPharmacyGuid(pharmacyGuid));

                        break;

                    case "doctor":

                        entities.AddRange(PractiPakPlus.DatabaseModels.Doctor.FindByPharmacyGuid(pharmacyGuid));

                        break;

                    case "foil":

                        // Foils, prescriptions and med changes are gathered by helpers that walk
                        // the pharmacy's patients. Their results replace the list rather than
                        // being added to it.
                        entities = GetByFoil(pharmacyGuid);

                        break;

                    case "prescription":

                        entities = GetByPrescription(pharmacyGuid);

                        break;

                    case "medchangehistory":

                        entities = GetByMedicationHistory(pharmacyGuid);

                        break;
                }

                // The catch sits outside this loop, so one failing entity ends the whole table
                // upload; records already sent stay sent.
                foreach (var entity in entities)
                {
                    // Convert object to json
                    JObject jObject = JObject.FromObject(entity);

                    // Modify primary key to fit with cloud database 
                    string strExtJSON = string.Empty;

                    string tableName = sqsReponse.Table;

                    // Prefixes the local Id with the pharmacy GUID to keep ids from different
                    // pharmacies apart in the cloud table; for GUID g and Id 42 the value is
                    // "g-42". JObject keys are case-sensitive, so this adds a separate lowercase
                    // "id" next to the existing "Id".
                    jObject["id"] = $"{pharmacyGuid}-{jObject["Id"]}";

                    // Look for pharmacy
                    if (sqsReponse.Table.ToLower() == "pharmacy")
                    {
                        //Modify other primary key
                        jObject["id"] = $"{pharmacyGuid}-{jObject["ID"]}";

                        // The pharmacy model exposes its key as "ID", not "Id", so its id is
                        // rebuilt from ID just before this. The log label then shows the name and
                        // ID.
                        tableName = $"Pharmacy: {jObject["Name"]}, Id: {jObject["ID"]}";
                    }

                    // Runs only for patients with a non-empty PhotoSync value: the token is
                    // converted to a byte[] and Base64-encoded into PhotoBase64. This has to
                    // happen before serialization on the next line, or the field would be missing
                    // from the sent JSON.
                    if (sqsReponse.Table.ToLower() == "patient" && !string.IsNullOrEmpty(jObject["PhotoSync"].ToString()))
                    {
                        // Convert Photo From Byte to Base64 String
                        jObject["PhotoBase64"] = Convert.ToBase64String((byte[])jObject["PhotoSync"]);
                    }

                    // Serialized without indentation, so the text ends with the object's closing
                    // brace, which the splicing below depends on.
                    string json = JsonConvert.SerializeObject(jObject);

                    // Look for table
                    switch (sqsReponse.Table.ToLower())
                    {
                        // Facilities and doctors get no extra fields; only their log label
                        // changes.
                        case "facility":
                            tableName = $"{tableName}: {jObject["Name"]}";

                            break;
                        case "doctor":
                            tableName = $"{tableName}: {jObject["Fullname"]}";

                            break;

                        case "patient":
                            // Appends foreign keys in the form GUID_localId, joined with an
                            // underscore rather than the hyphen used for id. A DoctorId of -1
                            // means no doctor. arrParam[2] then stays null, which string.Format
                            // renders as empty, and arrParam[3] is set to "" directly. Example:
                            // FacilityId 3, DoctorId1 7, DoctorId2 -1 gives facility_id "g_3",
                            // doctor1_id "g_7" and doctor2_id "".
                            strExtJSON = ",\"facility_id\": \"{0}_{1}\",  \"doctor1_id\":\"{2}\",  \"doctor2_id\":\"{3}\" ";

                            object[] arrParam = {
                                             pharmacyGuid, jObject["FacilityId"].ToString(), null, null
                                        };

                            if ((int)jObject["DoctorId1"] != -1)
                                arrParam[2] = pharmacyGuid.ToString() + "_" + jObject["DoctorId1"].ToString();

                            arrParam[3] = ((int)jObject["DoctorId2"] != -1) ? pharmacyGuid.ToString() + "_" + jObject["DoctorId2"].ToString() : "";

                            strExtJSON = string.Format(strExtJSON, arrParam) + "}";

                            // Drops the final '}' and appends the extra members plus a new '}'.
                            // Example: {"id":"g-5"} becomes {"id":"g-5","facility_id": "g_3", ...
                            // }.
                            json = json.Substring(0, json.Length - 1) + strExtJSON;

                            tableName = $"{tableName}: {jObject["Fullname"]}, Id: {jObject["Id"]}";

                            break;

                        case "foil":
                            // Reads the patient key from the nested Patient object, so the
                            // serialized foil must carry a Patient with an Id; a missing one
                            // throws and ends the table upload in the catch.
                            strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\" ", pharmacyGuid, jObject["Patient"]["Id"]) + "}";

                            json = json.Substring(0, json.Length - 1) + strExtJSON;

                            tableName = $"{tableName}: {jObject["Label"]}, Id: {jObject["Id"]}";

                            break;

                        case "prescription":
                            // Placeholder {0} appears twice, so both keys share the pharmacy GUID.
                            // Example: PatientId 7 and FoilId 9 give patient_id "g_7" and foil_id
                            // "g_9".
                            strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\",  \"foil_id\":\"{0}_{2}\" ", pharmacyGuid, jObject["PatientId"], jObject["FoilId"]) + "}";

                            json = json.Substring(0, json.Length - 1) + strExtJSON;

                            tableName = $"{tableName}: {jObject["Id"]}";

                            break;


                        case "medchangehistory":
                            // The key is read as "PatientID", and JObject lookup needs that exact
                            // case.
                            strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\" ", pharmacyGuid, jObject["PatientID"]) + "}";

                            json = json.Substring(0, json.Length - 1) + strExtJSON;

                            tableName = $"{tableName}: {jObject["Id"]}";

                            break;
                    }

                    string strOutput = "";

                    // Send synced data
                    if (AlnoVioCloudHelper.SendMessageToCloud(sqsReponse.Table, engine, webApiConfig, URLEndPoint, pharmacyGuid.ToString(), json, out strOutput))
                    {
                        // A true result from SendMessageToCloud is logged as uploaded and false as
                        // already uploaded; neither stops the loop.
                        logger.Info($"{tableName} uploaded");
                    }
                    else
                    {
                        logger.Info($"Skip, because {tableName} already uploaded");
                    }
                }

                // Reported per table: any record counts as uploaded here, even if every send was
                // skipped.
                if (entities.Any())
                {
                    logger.Info($"Table: [{sqsReponse.Table.ToUpper()}] uploaded");
                }
                else
                {
                    logger.Info($"Skip, because there is no data in table [{sqsReponse.Table.ToUpper()}] to upload!");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Reload Data Pharmacy Collection
        /// </summary>
        /// <param name="pharmacy">Pharmacy object</param>
        public void ReloadCollection(PractiPakPlus.DatabaseModels.Pharmacy pharmacy)
        {
            // Resends patients for a refresh command. An optional PNUMBER in the payload narrows
            // the refresh to one patient. Convert.ToInt32 throws on non-numeric text and an
            // unknown number throws explicitly; both end in the log with nothing sent. Without
            // PNUMBER, or with an empty value, every patient of the pharmacy is resent.
            try
            {
                PractiPakPlus.DatabaseModels.Patient patient = null;

                if (sqsReponse.Payload != null)
                {
                    // PNUMBER : Patient number
                    if (sqsReponse.Payload.Any(x => x.Key == "PNUMBER"))
                    {
                        KeyValuePair<string, string> keyValuePair = sqsReponse.Payload.FirstOrDefault(x => x.Key == "PNUMBER");

                        if (!string.IsNullOrEmpty(keyValuePair.Value))
                        {
                            patient = PractiPakPlus.DatabaseModels.Patient.FindByPatientId(Convert.ToInt32(keyValuePair.Value), pharmacy.PharmacyGuid);
                            if (patient == null)
                            {
                                throw new Exception("Did not find the patient in the current pharmacy!");
                            }
                        }
                    }
                }

                // Table is compared case-sensitively here, unlike in UploadCollection, so
                // "Patient" matches none of the branches and nothing is sent.
                if (sqsReponse.Table == "patient")
                {
                    if (patient != null)
                    {
                        this.ReloadPatient(pharmacy, patient);
                    }
                    else
                    {
                        PractiPakPlus.DatabaseModels.Patient[] patients = PractiPakPlus.DatabaseModels.Patient.FindByPharmacyGuid(pharmacy.PharmacyGuid);

                        foreach (PractiPakPlus.DatabaseModels.Patient p in patients)
                        {
                            this.ReloadPatient(pharmacy, p);
                        }
                    }
                }
                else if (sqsReponse.Table == "foil")
                {
                    // Refreshing foils or prescriptions raises NotSupportedException, which the
                    // catch below only logs; any other table name falls through without action.
                    throw new NotSupportedException();
                }
                else if (sqsReponse.Table == "prescription")
                {
                    throw new NotSupportedException();
                }

            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Upload Pharmacy
        /// </summary>
        /// <param name="pharmacy">Pharmacy object</param>
        public void UploadPharmacy(PractiPakPlus.DatabaseModels.Pharmacy pharmacy)
        {
            // Full cascade upload. The pharmacy goes first, then UploadFacilities, which goes on
            // to patients, foils, prescriptions and med changes, and UploadDoctor runs last.
            // Because of this order, patients are sent with doctor1_id and doctor2_id keys before
            // the doctor records themselves are sent.
            try
            {
                // URL endpoint
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/pharmacy/add");

                // Sets the model's id to GUID-ID, for example "g-1", changing the in-memory
                // pharmacy object before it is serialized.
                pharmacy.id = $"{pharmacy.PharmacyGuid}-{pharmacy.ID}";

                string json = JsonConvert.SerializeObject(pharmacy);

                string strOutput = "";

                // Send synced data
                if (AlnoVioCloudHelper.SendMessageToCloud("pharmacy", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                {
                    logger.Info($"Pharmacy: {pharmacy.Name} uploaded ");
                }
                else
                {
                    logger.Info($"Skip, because Pharmacy [{pharmacy.Name}] already uploaded");
                }

                // Upload all Facilities of Pharmacy
                this.UploadFacilities(pharmacy);

                // UploadFacilities catches errors inside its loop, so doctors still upload after a
                // failing facility. An exception from its facility lookup, which sits before its
                // try, lands in this catch instead and skips the doctors.
                this.UploadDoctor(pharmacy);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Upload Facilities
        /// </summary>
        /// <param name="pharmacy">Pharmacy object</param>
        public List<PractiPakPlus.DatabaseModels.Facility> UploadFacilities(PractiPakPlus.DatabaseModels.Pharmacy pharmacy)
        {
            // The lookup is outside the try, so its exceptions go to the caller. The same list is
            // returned whatever happens during the upload.
            List<PractiPakPlus.DatabaseModels.Facility> facilities = PractiPakPlus.DatabaseModels.Facility.FindFacilityByPharmacy(pharmacy.PharmacyGuid);

            try
            {
                // URL endpoint
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/facility/add");

                // Each facility is sent before its patients. UploadPatients catches its own
                // errors, so the loop moves on to the next facility.
                foreach (var facility in facilities)
                {
                    // Modify primary key to fit with cloud database 
                    facility.id = $"{pharmacy.PharmacyGuid}-{facility.Id}";

                    // Modify json object
                    string json = JsonConvert.SerializeObject(facility);

                    string strOutput = "";

                    // Send synced data
                    if (AlnoVioCloudHelper.SendMessageToCloud("facility", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                    {
                        logger.Info($"Facility: {facility.Name} uploaded");
                    }
                    else
                    {
                        logger.Info($"Skip, because Facility [{facility.Name}] already uploaded");
                    }

                    // Upload all patient belong to facility
                    this.UploadPatients(pharmacy, facility);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

            return facilities;
        }

        /// <summary>
        /// Upload Patients
        /// </summary>
        /// <param name="pharmacy">Pharmacy object</param>
        /// <param name="facility">Facility object</param>
        public void UploadPatients(PractiPakPlus.DatabaseModels.Pharmacy pharmacy, PractiPakPlus.DatabaseModels.Facility facility)
        {
            // Walks the facility's own Patients collection and uses that facility's Id for
            // facility_id. After each patient is sent, its foils (with their prescriptions) and
            // its med changes follow. UploadFoil's lookup sits outside its try, so an error there
            // reaches this catch and stops the remaining patients of the facility.
            try
            {
                // URL endpoint
                string URLEndPoint = $"{this.webApiConfig.URL}/external/api/patient/add";

                foreach (var patient in facility.Patients)
                {
                    patient.id = $"{pharmacy.PharmacyGuid}-{patient.Id}";

                    // Convert Photo From Byte to Base64 String
                    if (patient.Photo != null && patient.Photo.Length > 0)
                    {
                        // Encoded only when a photo exists and is non-empty; otherwise PhotoBase64
                        // keeps whatever value the model already holds.
                        patient.PhotoBase64 = Convert.ToBase64String(patient.Photo);
                    }

                    string json = JsonConvert.SerializeObject(patient);

                    // Doctor references use GUID_Id, or "" when the Doctor or Doctor2 navigation
                    // is null; for Doctor.Id 7 the value is "g_7".
                    string strExtJSON = string.Format(",\"facility_id\": \"{0}_{1}\",  \"doctor1_id\":\"{2}\",  \"doctor2_id\":\"{3}\" ",
                        pharmacy.PharmacyGuid,
                        facility.Id,
                        (patient.Doctor != null) ? pharmacy.PharmacyGuid.ToString() + "_" + patient.Doctor.Id.ToString() : "",
                        (patient.Doctor2 != null) ? pharmacy.PharmacyGuid.ToString() + "_" + patient.Doctor2.Id.ToString() : "") + "}";


                    // Same splice as in UploadCollection: the last '}' is replaced by the extra
                    // members and a closing brace.
                    json = json.Substring(0, json.Length - 1) + strExtJSON;

                    string strOutput = "";

                    // Send synced data
                    if (AlnoVioCloudHelper.SendMessageToCloud("patient", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                    {
                        logger.Info($"Patient: {patient.Fullname} uploaded");
                    }
                    else
                    {
                        logger.Info($"Skip, because Patient [{patient.Fullname}] already uploaded");
                    }

                    // upload all foils of each patient
                    this.UploadFoil(pharmacy, patient);

                    // upload all medication changes of each patient
                    this.UploadMedChangeHistory(pharmacy, patient);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Upload Foil Object
        /// </summary>
        /// <param name="pharmacy">Pharmacy object data</param>
        /// <param name="patient">Patient object data</param>
        internal void UploadFoil(PractiPakPlus.DatabaseModels.Pharmacy pharmacy, PractiPakPlus.DatabaseModels.Patient patient)
        {
            // Foils are found by patient Id alone. The patient argument also supplies patient_id,
            // so every foil points at "GUID_patientId". This lookup is outside the try, so its
            // errors reach the caller.
            PractiPakPlus.DatabaseModels.Foil[] foils = PractiPakPlus.DatabaseModels.Foil.FindByPatientId(patient.Id);

            try
            {
                // URL endpoint
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/foil/add");

                foreach (Foil foil in foils)
                {
                    foil.id = $"{pharmacy.PharmacyGuid}-{foil.Id}";

                    string json = JsonConvert.SerializeObject(foil);

                    string strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\" ", pharmacy.PharmacyGuid, patient.Id) + "}";

                    json = json.Substring(0, json.Length - 1) + strExtJSON;

                    string strOutput = "";

                    // Send synced data
                    if (AlnoVioCloudHelper.SendMessageToCloud("foil", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                    {
                        logger.Info($"Foil: {foil.Label} uploaded");
                    }
                    else
                    {
                        logger.Info($"Skip, because Foil [{foil.Label}] already uploaded");
                    }

                    // Prescriptions come from the foil's own collection. UploadPrescription
                    // catches its own errors, so one bad prescription does not stop the rest.
                    foreach (var p in foil.Prescriptions)
                    {
                        this.UploadPrescription(pharmacy, patient, foil, p);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Upload Prescription Object
        /// </summary>
        /// <param name="pharmacy">Pharmacy object data</param>
        /// <param name="patient">Patient object data</param>
        /// <param name="foil">Foil object data</param>
        /// <param name="p">Prescription object data</param>
        internal void UploadPrescription(PractiPakPlus.DatabaseModels.Pharmacy pharmacy, PractiPakPlus.DatabaseModels.Patient patient, PractiPakPlus.DatabaseModels.Foil foil, PractiPakPlus.DatabaseModels.Prescription p)
        {
            // Sends a single record. Its foreign keys come from the patient and foil arguments,
            // not from fields of the prescription itself.
            try
            {
                p.id = $"{pharmacy.PharmacyGuid}-{p.Id}";

                // URL endpoint withe extension table name
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/prescription/add");

                string json = JsonConvert.SerializeObject(p);

                // The GUID placeholder is reused for both keys; patient 12 and foil 4 give "g_12"
                // and "g_4".
                string strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\",  \"foil_id\":\"{0}_{2}\" ", pharmacy.PharmacyGuid, patient.Id, foil.Id) + "}";

                json = json.Substring(0, json.Length - 1) + strExtJSON;

                string strOutput = "";

                // Send synced data
                if (AlnoVioCloudHelper.SendMessageToCloud("prescription", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                {
                    logger.Info($"Prescription: {p.Id} uploaded");
                }
                else
                {
                    logger.Info($"Skip, because Prescription [{p.Id}] already uploaded");
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Upload Med Change History Object
        /// </summary>
        /// <param name="pharmacy">Pharmacy object data</param>
        /// <param name="patient">Patient object data</param>
        internal void UploadMedChangeHistory(PractiPakPlus.DatabaseModels.Pharmacy pharmacy, PractiPakPlus.DatabaseModels.Patient patient)
        {
            // Changes(patient) is called outside the try, so a failure there reaches
            // UploadPatients' catch and stops that facility's remaining patients.
            PractiPakPlus.DatabaseModels.MedChangeHistory[] changes = MedChangeHistory.Changes(patient);

            try
            {
                // URL endpoint withe extension table name
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/medchangehistory/add");

                foreach (var change in changes)
                {
                    // Modify primary key
                    change.id = $"{pharmacy.PharmacyGuid}-{change.Id}";

                    string json = JsonConvert.SerializeObject(change);

                    string strExtJSON = string.Format(",\"patient_id\": \"{0}_{1}\" ", pharmacy.PharmacyGuid, patient.Id) + "}";

                    json = json.Substring(0, json.Length - 1) + strExtJSON;

                    string strOutput = "";

                    // Send synced data
                    if (AlnoVioCloudHelper.SendMessageToCloud("medchangehistory", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                    {
                        logger.Info($"MedChangeHistory: {change.Id} uploaded");
                    }
                    else
                    {
                        logger.Info($"Skip, because MedChangeHistory [{change.Id}] already uploaded");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Upload doctor
        /// </summary>
        /// <param name="pharmacy"></param>
        internal void UploadDoctor(PractiPakPlus.DatabaseModels.Pharmacy pharmacy)
        {
            // Doctors are looked up by pharmacy, not by facility, so each is sent once per full
            // upload. A null or empty result sends nothing and logs nothing.
            try
            {
                // URL endpoint withe extension table name
                string URLEndPoint = string.Format("{0}/{1}", this.webApiConfig.URL, "external/api/doctor/add");

                // Get all doctors of the pharmacy
                PractiPakPlus.DatabaseModels.Doctor[] doctors = PractiPakPlus.DatabaseModels.Doctor.FindByPharmacyGuid(pharmacy.PharmacyGuid);

                if (doctors != null && doctors.Length > 0)
                {
                    foreach (var d in doctors)
                    {
                        // Modify primary key
                        d.id = $"{pharmacy.PharmacyGuid}-{d.Id}";

                        // No foreign keys are spliced, so the doctor JSON carries only its own
                        // fields and the prefixed id.
                        string json = JsonConvert.SerializeObject(d);

                        string strOutput = "";

                        // Send synced data
                        if (AlnoVioCloudHelper.SendMessageToCloud("doctor", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                        {
                            logger.Info($"Doctor: {d.Fullname} uploaded");
                        }
                        else
                        {
                            logger.Info($"Skip, because Doctor [{d.Fullname}] already uploaded");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Reload patient
        /// </summary>
        /// <param name="pharmacy">Pharmacy object data</param>
        /// <param name="patient">Patient object data</param>
        public void ReloadPatient(PractiPakPlus.DatabaseModels.Pharmacy pharmacy, PractiPakPlus.DatabaseModels.Patient patient)
        {
            // Resends one patient for a refresh. facility_id comes from patient.Facility, whereas
            // UploadPatients uses the facility it is iterating. A null Facility throws here and is
            // only logged.
            try
            {
                // URL endpoint
                string URLEndPoint = $"{this.webApiConfig.URL}/external/api/patient/add";

                // Modify primary key to fit with cloud database 
                patient.id = $"{pharmacy.PharmacyGuid}-{patient.Id}";

                // Convert Photo From Byte to Base64 String
                if (patient.Photo != null && patient.Photo.Length > 0)
                {
                    patient.PhotoBase64 = Convert.ToBase64String(patient.Photo);
                }

                // Modify json object
                string json = JsonConvert.SerializeObject(patient);

                string strExtJSON = string.Format(",\"facility_id\": \"{0}_{1}\",  \"doctor1_id\":\"{2}\",  \"doctor2_id\":\"{3}\" ",
                    pharmacy.PharmacyGuid,
                    patient.Facility.Id,
                    (patient.Doctor != null) ? pharmacy.PharmacyGuid.ToString() + "_" + patient.Doctor.Id.ToString() : "",
                    (patient.Doctor2 != null) ? pharmacy.PharmacyGuid.ToString() + "_" + patient.Doctor2.Id.ToString() : "") + "}";


                json = json.Substring(0, json.Length - 1) + strExtJSON;

                string strOutput = "";

                // Send synced data
                if (AlnoVioCloudHelper.SendMessageToCloud("patient", engine, webApiConfig, URLEndPoint, pharmacy.PharmacyGuid.ToString(), json, out strOutput))
                {
                    // Only success is logged; a false result from the helper passes without a
                    // message before the foils are sent.
                    logger.Info($"Reload Patient: [{patient.Fullname}], Id: {patient.Id} succeed");
                }

                // Foils and their prescriptions follow; med change history is not resent on this
                // path.
                this.UploadFoil(pharmacy, patient);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Get List Foil By PharmacyGuid
        /// </summary>
        /// <param name="pharmacyGuid">The GUID of Pharmacy</param>
        /// <returns>List of Object</returns>
        private List<ActiveRecordBase> GetByFoil(Guid pharmacyGuid)
        {
            // Collects the foils of every patient of the pharmacy. An error part way returns the
            // foils gathered so far instead of throwing.
            List<ActiveRecordBase> list = new List<ActiveRecordBase>();
            try
            {
                PractiPakPlus.DatabaseModels.Patient[] patients = PractiPakPlus.DatabaseModels.Patient.FindByPharmacyGuid(pharmacyGuid);

                foreach (var item in patients)
                {
                    list.AddRange(PractiPakPlus.DatabaseModels.Foil.FindByPatientId(item.Id));
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

            return list;
        }

        /// <summary>
        /// Get List Prescription By PharmacyGuid
        /// </summary>
        /// <param name="pharmacyGuid">The GUID of Pharmacy</param>
        /// <returns>List of Object</returns>
        private List<ActiveRecordBase> GetByPrescription(Guid pharmacyGuid)
        {
            List<ActiveRecordBase> list = new List<ActiveRecordBase>();

            // The patient lookup sits before the try, so its errors reach UploadCollection's
            // catch.
            PractiPakPlus.DatabaseModels.Patient[] patients = PractiPakPlus.DatabaseModels.Patient.FindByPharmacyGuid(pharmacyGuid);

            try
            {
                foreach (var item in patients)
                {
                    foreach (var foil in PractiPakPlus.DatabaseModels.Foil.FindByPatientId(item.Id))
                    {
                        // Foils whose Prescriptions collection is null are skipped.
                        if (foil.Prescriptions != null)
                        {
                            // Cast<Prescription> reads the collection as prescriptions. An element
                            // of another type would throw InvalidCastException, which is caught
                            // below and leaves a partial list.
                            list.AddRange(foil.Prescriptions.Cast<PractiPakPlus.DatabaseModels.Prescription>().ToList());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }


            return list;
        }

        /// <summary>
        /// Get List Change History By PharmacyGuid
        /// </summary>
        /// <param name="pharmacyGuid">The GUID of Pharmacy</param>
        /// <returns>List of Object</returns>
        private List<ActiveRecordBase> GetByMedicationHistory(Guid pharmacyGuid)
        {
            List<ActiveRecordBase> list = new List<ActiveRecordBase>();

            try
            {
                // Same pattern for med changes, gathered with Changes(patient) for each patient;
                // on error the changes collected so far are returned.
                PractiPakPlus.DatabaseModels.Patient[] patients = PractiPakPlus.DatabaseModels.Patient.FindByPharmacyGuid(pharmacyGuid);

                foreach (var item in patients)
                {
                    list.AddRange(PractiPakPlus.DatabaseModels.MedChangeHistory.Changes(item));
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

            return list;
        }

    }
}
