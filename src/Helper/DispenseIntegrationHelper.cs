/*
 * Routes patient, doctor, script, allergy and repeat lookups to whichever dispensing back end the
 * pharmacy configuration names, and returns DataTable, DataRow or repeat results from the matching
 * manager classes. The constructor stores the configuration and a Z API controller in static
 * fields, and the OLE DB connections and the Minfos client are static too. As a result, every
 * instance and the static GetPatientDoctor share one set of connections and the most recently
 * supplied configuration. ConnectToDispense must run before the lookups that read those
 * connections, while back ends reached through URL and key settings receive their credentials on
 * each call. For Fred, a file watcher on a lock file closes the connections when that file appears
 * and reconnects when it is deleted, and an indicator file is written on open and removed on
 * close.
 */
using AQWeb.Manager;
using Common;
using Common.Helper;
using dispenseFredNXTService;
using Dispensing.Helper;
using Dispensing.Models;
using FredPakService;
using FredServices;
using FredServices.Manager;
using LotsService.Manager;
using MinfosService.DataAccessApi;
using MinfosService.Manager;
using MinfosService.Model;
using ObvoVo.Controller;
using ObvoVo.Models;
using NewMinfosService.Manager;
using PractiPakPlus.DatabaseModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using ZService.Manager;

namespace ObvoVo.Helper
{
    public class DispenseIntegrationHelper : IDisposable
    {

        /// <summary>
        /// Shared by the Fred and FredPak branches. Its connection string is set only when the
        /// object is first created, so it keeps the folder used on that first call; closing keeps
        /// the object, and a later ConnectToDispense reopens the same instance.
        /// </summary>
        private static OleDbConnection fredconn;
        /// <summary>
        /// Second connection, opened only by the FredPak branch, at FredPakPath; GetPatientsDetails
        /// reads from it.
        /// </summary>
        private static OleDbConnection fredPakConn;
        private static OleDbConnection lotsconn = null;
        private static OleDbConnection dwConnection = null;
        /// <summary>
        /// Connection to the CTG subfolder of the Fred database folder. It is passed alongside
        /// fredconn to the Fred patient lookups.
        /// </summary>
        private static OleDbConnection fredCtgConnection;
        /// <summary>
        /// Replaced by a new client on every ConnectToDispense for Minfos, and closed by
        /// CloseDispense.
        /// </summary>
        private static LegacyDataAccessServiceClient minfosConn;
        /// <summary>
        /// Read from application settings when the instance is built. If the key is missing the
        /// value is null, Path.Combine then throws in ConnectToDispense, and the exception is
        /// caught and reported as false.
        /// </summary>
        private string fredLockFile = ConfigurationManager.AppSettings["FredLockFile"];
        /// <summary>
        /// Name of the indicator file, relative to the application folder. It is created when
        /// fredconn is actually opened and deleted on close, and it is separate from the watched
        /// lock file.
        /// </summary>
        private string fredConnectionIndicator = ConfigurationManager.AppSettings["FredConnectionIndicator"];
        /// <summary>
        /// Static, so each new instance overwrites the configuration seen by all existing instances
        /// and by GetPatientDoctor.
        /// </summary>
        private static OIPharmacyConfigDTO pharConfig;
        private static ZAPIController _zAPIController;

        /// <summary>
        /// Per instance. It is created once by WatchLockFile and released only through
        /// IDisposable.Dispose.
        /// </summary>
        private FileSystemWatcher watcher;
        static NLog.Logger logger = NLog.LogManager.GetLogger("AlnovioSync");
        /// <summary>
        /// Replaces the shared configuration and the shared Z controller; no connection is opened
        /// until ConnectToDispense is called.
        /// </summary>
        public DispenseIntegrationHelper(OIPharmacyConfigDTO _pharConfig)
        {
            pharConfig = _pharConfig;
            _zAPIController = new ZAPIController(_pharConfig);
        }

        /// <summary>
        /// Returns true when the configured branch finishes, or logs the exception and returns
        /// false. Systems with no case here, such as NewMinfos, FredNXT and FredNXTPlus, fall
        /// through and still return true. Repeat calls are allowed because the OLE DB branches only
        /// create missing objects and only open closed connections. Objects created before an
        /// exception stay stored for the next call.
        /// </summary>
        public bool ConnectToDispense()
        {
            var retvalue = false;
            try
            {
                switch (pharConfig.DispensingSystem)
                {
                    case DispensingSystem.Fred:
                        // Both strings use the same provider; the CTG one points at a subfolder,
                        // so a folder X:\Db gives X:\Db\CTG.
                        var filefredconnstr = string.Format("Provider=VFPOLEDB.1;Data Source={0};Collating Sequence=machine;", pharConfig.FredDataBaseFolder);
                        var filefredctgconnstr = string.Format("Provider=VFPOLEDB.1;Data Source={0};Collating Sequence=machine;", Path.Combine(pharConfig.FredDataBaseFolder, "CTG"));
                        if (fredconn == null)
                        {
                            fredconn = new OleDbConnection();
                            fredconn.ConnectionString = filefredconnstr;
                        }
                        if (fredCtgConnection == null)
                        {
                            fredCtgConnection = new OleDbConnection();
                            fredCtgConnection.ConnectionString = filefredctgconnstr;
                        }
                        var lockFilePath = Path.Combine(Application.StartupPath, fredLockFile);
                        // fredconn opens only while the lock file is absent. When the file exists,
                        // the main connection stays closed but the CTG connection below is still
                        // opened, and the watcher opens fredconn later, once the file is deleted.
                        if (fredconn.State != ConnectionState.Open && !File.Exists(lockFilePath))
                        {
                            fredconn.Open();
                            // The indicator is written only on a real open, not when fredconn was
                            // already open.
                            WriteFredConnection();
                        }
                        if (fredCtgConnection.State != ConnectionState.Open)
                        {
                            fredCtgConnection.Open();
                        }
                        // we need to connect anyway for the sake of lock file opening.
                        WatchLockFile(lockFilePath);
                        logger.Info("Fred connected cstr = " + filefredconnstr);
                        break;
                    case DispensingSystem.FredPak:
                        var filefredpakconstr = string.Format("Provider=VFPOLEDB.1;Data Source={0};Collating Sequence=machine;", pharConfig.FredDataBaseFolder);
                        if (fredconn == null)
                        {
                            fredconn = new OleDbConnection();
                            fredconn.ConnectionString = filefredpakconstr;
                        }
                        if (fredconn.State != ConnectionState.Open)
                        {
                            fredconn.Open();
                        }
                        // The variable is reused for the FredPak path, so the log line below
                        // reports that path rather than the main folder.
                        filefredpakconstr = string.Format("Provider=VFPOLEDB.1;Data Source={0};Collating Sequence=machine;", pharConfig.FredPakPath);
                        if (fredPakConn == null)
                        {
                            fredPakConn = new OleDbConnection();
                            fredPakConn.ConnectionString = filefredpakconstr;
                        }
                        if (fredPakConn.State != ConnectionState.Open)
                        {
                            fredPakConn.Open();
                        }
                        logger.Info("FredPak connected cstr = " + filefredpakconstr);
                        break;
                    case DispensingSystem.Lots:
                    case DispensingSystem.LotsPlus:
                        if (lotsconn == null)
                        {
                            lotsconn = new OleDbConnection();
                        }
                        // The string is assigned only while empty, so a reused connection keeps
                        // its first string and an open connection is never reassigned.
                        if (string.IsNullOrEmpty(lotsconn.ConnectionString))
                        {
                            lotsconn.ConnectionString = pharConfig.DispenseConnectionStringOleDB;
                        }
                        if (lotsconn.State != ConnectionState.Open)
                        {
                            lotsconn.Open();
                        }
                        // MaskPassword strips the password keys before the connection string
                        // reaches the log.
                        logger.Info(pharConfig.DispensingSystem.ToString() + " connected cstr = " + MaskPassword(pharConfig.DispenseConnectionStringOleDB));
                        break;
                    case DispensingSystem.ZDispense:
                        // Only a token is fetched here; no connection object is kept for this
                        // system.
                        _zAPIController.GetToken();
                        break;
                    case DispensingSystem.Aquarius:
                        AQWebManager.Connect(pharConfig.AquariusWebServiceURL, pharConfig.AquariusWebServicePort);
                        logger.Info("AQWeb connected path = http://{0}:{1}", pharConfig.AquariusWebServiceURL, pharConfig.AquariusWebServicePort);
                        break;
                    case DispensingSystem.Minfos:
                        // The client is not opened here; only its endpoint address and user-name
                        // credentials are set, and they are used by the Minfos lookups.
                        minfosConn = new LegacyDataAccessServiceClient();
                        minfosConn.Endpoint.Address = new EndpointAddress(pharConfig.MinfosServerURL);
                        minfosConn.ClientCredentials.UserName.UserName = pharConfig.MinfosUserName;
                        minfosConn.ClientCredentials.UserName.Password = pharConfig.MinfosPassword;
                        logger.Info("minfos ready url = {0}", pharConfig.MinfosServerURL);
                        break;
                    case DispensingSystem.DispenseWorks:
                        if (dwConnection == null)
                        {
                            dwConnection = new OleDbConnection();
                        }
                        if (string.IsNullOrEmpty(dwConnection.ConnectionString))
                        {
                            dwConnection.ConnectionString = pharConfig.DispensingWorkOleDBConnectionString;
                        }
                        if (dwConnection.State != ConnectionState.Open)
                        {
                            dwConnection.Open();
                        }
                        logger.Info(pharConfig.DispensingSystem.ToString() + " connected cstr = " + MaskPassword(pharConfig.DispensingWorkOleDBConnectionString));
                        break;

                }
                // Reached only when the branch ran without throwing.
                retvalue = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return retvalue;
        }

        /// <summary>
        /// Closes the connections for the configured system but keeps the objects for reuse,
        /// returning false only if a close throws. For Fred, the indicator file is removed after
        /// fredconn closes. Aquarius and the URL-based systems have no case and return true
        /// untouched.
        /// </summary>
        public bool CloseDispense()
        {
            var retvalue = false;
            try
            {
                logger.Debug("enter CloseDispense, dispense = {0}", pharConfig.DispensingSystem.ToString());
                switch (pharConfig.DispensingSystem)
                {
                    case DispensingSystem.Fred:
                        if (fredconn != null)
                        {
                            fredconn.Close();
                            // Runs whenever fredconn exists, even if it was never opened because
                            // the lock file was present; RemoveFredConnection tolerates a missing
                            // file.
                            RemoveFredConnection();
                        }
                        if (fredCtgConnection != null)
                        {
                            fredCtgConnection.Close();
                        }
                        break;
                    case DispensingSystem.FredPak:
                        if (fredconn != null)
                        {
                            fredconn.Close();
                        }
                        if (fredPakConn != null)
                        {
                            fredPakConn.Close();
                        }
                        break;
                    case DispensingSystem.Lots:
                    case DispensingSystem.LotsPlus:
                        if (lotsconn != null)
                        {
                            lotsconn.Close();
                        }
                        break;
                    case DispensingSystem.ZDispense:
                        _zAPIController.ClearToken();
                        break;
                    case DispensingSystem.Minfos:
                        if (minfosConn != null)
                        {
                            // The next ConnectToDispense for Minfos does not reopen this client;
                            // it replaces it.
                            minfosConn.Close();
                        }
                        break;
                    case DispensingSystem.DispenseWorks:
                        if (dwConnection != null)
                        {
                            dwConnection.Close();
                        }
                        break;
                }
                retvalue = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return retvalue;
        }

        public DataTable LoadPatients(string nhcode, string patname, int max)
        {
            // patname must not be null because Trim is called on it. Single quotes are doubled for
            // every system, so "O'Brien " becomes "O''Brien". There is no catch, so back-end
            // exceptions reach the caller.
            patname = patname.Trim().Replace("'", "''");
            var result = new DataTable();
            // An unhandled system returns the empty table created above. The Lots, LotsPlus and
            // DispenseWorks cases share LotsPatientManager, and its last argument is true only for
            // LotsPlus.
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                    result = PatientManager.LoadPatients(fredconn, nhcode, patname, max, fredCtgConnection);
                    break;
                case DispensingSystem.FredPak:
                    result = FredPakPatientManager.LoadPatients(fredconn, nhcode, patname, max);
                    break;
                case DispensingSystem.Lots:
                    result = LotsService.Manager.LotsPatientManager.LoadPatients(lotsconn, nhcode, patname, max, false);
                    break;
                case DispensingSystem.ZDispense:
                    result = _zAPIController.GetPatientsByNHCode(nhcode, patname, max);
                    break;

                case DispensingSystem.Aquarius:
                    result = AQWebPatientManager.LoadPatientsBynhId(nhcode, patname, max);
                    break;
                case DispensingSystem.NewMinfos:
                    // This branch passes neither max nor the connection objects; it uses the
                    // stored URL and credentials.
                    result = NewMinfosPatientManager.LoadAllPatients(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, nhcode, patname);
                    break;
                case DispensingSystem.FredNXT:
                    // The FredNXT branches ignore patname and max. The Plus variant differs only
                    // in its URL, keys and the final true argument.
                    result = FredNXTPatientManager.GetAllPatientsBynhCode(pharConfig.FredNXTAPIURL, pharConfig.FredNXTAccessKey, pharConfig.FredNXTSubscriptionKey, nhcode, false);
                    break;
                case DispensingSystem.FredNXTPlus:
                    result = FredNXTPatientManager.GetAllPatientsBynhCode(pharConfig.FredNXTAPIPlusURL, pharConfig.FredNXTAPIPlusKey, pharConfig.FredNXTSubscriptionPlusKey, nhcode, true);
                    break;
                case DispensingSystem.LotsPlus:
                    result = LotsService.Manager.LotsPatientManager.LoadPatients(lotsconn, nhcode, patname, max, true);
                    break;
                case DispensingSystem.Minfos:
                    result = MinfosPatientManager.LoadPatients(minfosConn, pharConfig.MinfosBusinessCode, nhcode, patname, max);
                    break;
                case DispensingSystem.DispenseWorks:
                    result = LotsService.Manager.LotsPatientManager.LoadPatients(dwConnection, nhcode, patname, max, false);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Wraps LoadPatients and rewrites each row in place, so the table it returns must contain
        /// psex and alreadyImported columns, or the indexer throws ArgumentException.
        /// </summary>
        public DataTable GetPatients(string nhcode, string patName, int rows)
        {
            var result = LoadPatients(nhcode, patName, rows);

            foreach (DataRow dr in result.Rows)
            {
                // Convert.ToString turns DBNull into an empty string, which becomes Unknown.
                // StartsWith is case-sensitive, so "M " becomes Male but "m" becomes Unknown.
                string sex = Convert.ToString(dr["psex"]).Trim();
                if (sex.StartsWith("M"))
                {
                    dr["psex"] = "Male";
                }
                else if (sex.StartsWith("F"))
                {
                    dr["psex"] = "Female";
                }
                else
                {
                    dr["psex"] = "Unknown";
                }
                // Every row is marked as not imported, whatever the back end returned.
                dr["alreadyImported"] = 0;

            }
            return result;
        }

        /// <summary>
        /// nhcode is used only by the Aquarius branch. Systems without a case return null, so
        /// callers must handle a missing row.
        /// </summary>
        public DataRow GetPatient(int patNum, string nhcode)
        {
            DataRow drPatient = null;
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                case DispensingSystem.FredPak:
                    // FredPak uses the same PatientManager call and the CTG connection as Fred.
                    drPatient = PatientManager.GetPatient(fredconn, patNum, fredCtgConnection);
                    break;
                case DispensingSystem.Lots:
                    drPatient = LotsService.Manager.LotsPatientManager.GetPatient(lotsconn, patNum, false);
                    break;
                case DispensingSystem.ZDispense:
                    drPatient = _zAPIController.GetPatientByPatientNumber(patNum);
                    break;
                case DispensingSystem.Aquarius:
                    drPatient = AQWebPatientManager.GetPatientBynhId(patNum, nhcode);
                    break;
                case DispensingSystem.NewMinfos:
                    drPatient = NewMinfosPatientManager.GetPatient(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, patNum);
                    break;
                case DispensingSystem.FredNXT:
                    drPatient = FredNXTPatientManager.GetPatientBypatNum(pharConfig.FredNXTAPIURL, pharConfig.FredNXTAccessKey, pharConfig.FredNXTSubscriptionKey, patNum, false);
                    break;
                case DispensingSystem.FredNXTPlus:
                    drPatient = FredNXTPatientManager.GetPatientBypatNum(pharConfig.FredNXTAPIPlusURL, pharConfig.FredNXTAPIPlusKey, pharConfig.FredNXTSubscriptionPlusKey, patNum, true);
                    break;
                case DispensingSystem.LotsPlus:
                    drPatient = LotsPatientManager.GetPatient(lotsconn, patNum, true);
                    break;
                case DispensingSystem.Minfos:
                    drPatient = MinfosPatientManager.GetPatient(minfosConn, pharConfig.MinfosBusinessCode, patNum, false);
                    break;
                case DispensingSystem.DispenseWorks:
                    drPatient = LotsPatientManager.GetPatient(dwConnection, patNum, false);
                    break;
            }
            return drPatient;
        }

        public DataTable LoadScriptsDispensed(long patNum, int lastMaxDays)
        {
            // Passes a null Z patient id; only the ZDispense branch of the full overload reads
            // that argument.
            return LoadScriptsDispensed(patNum, lastMaxDays, null);
        }

        /// <summary>
        /// Returns scripts dispensed within the last lastMaxDays for the patient, or an empty table
        /// for systems without a case. There is no catch, so exceptions propagate.
        /// </summary>
        public DataTable LoadScriptsDispensed(long patNum, int lastMaxDays, string zPatientId)
        {
            var result = new DataTable();
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                case DispensingSystem.FredPak:
                    result = ScriptManager.LoadScripts(fredconn, patNum, lastMaxDays);
                    break;
                case DispensingSystem.Lots:
                    // Inside this case the comparison is always true; LotsPlus below passes true
                    // as the last argument instead of false.
                    result = LotsService.Manager.LotsScriptManager.LoadScripts(lotsconn, patNum, lastMaxDays, pharConfig.DispensingSystem == DispensingSystem.Lots, false);
                    break;
                case DispensingSystem.ZDispense:
                    result = _zAPIController.GetScriptsByPatNum(patNum, lastMaxDays, zPatientId);
                    break;
                case DispensingSystem.Aquarius:
                    result = AQWebScriptManager.LoadScripts(patNum, lastMaxDays);
                    break;
                case DispensingSystem.NewMinfos:
                    result = NewMinfosScriptManager.LoadScripts(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, patNum, lastMaxDays);
                    // PopulateDrug runs after the load and fills drug data into the same table, so
                    // it depends on the load finishing first.
                    MinfosHelper.PopulateDrug(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, result);
                    break;
                case DispensingSystem.FredNXT:
                    // The window is computed from two separate DateTime.Now reads; with
                    // lastMaxDays = 30 it runs from 30 days before now up to now.
                    result = FredNXTScriptManager.GetScriptsBypatNum(pharConfig.FredNXTAPIURL, pharConfig.FredNXTAccessKey, pharConfig.FredNXTSubscriptionKey, patNum, DateTime.Now.AddDays(-lastMaxDays), DateTime.Now, false);
                    break;
                case DispensingSystem.FredNXTPlus:
                    result = FredNXTScriptManager.GetScriptsBypatNumPlus(pharConfig.FredNXTAPIPlusURL, pharConfig.FredNXTAPIPlusKey, pharConfig.FredNXTSubscriptionPlusKey, patNum, DateTime.Now.AddDays(-lastMaxDays), DateTime.Now);
                    break;
                case DispensingSystem.LotsPlus:
                    result = LotsScriptManager.LoadScripts(lotsconn, patNum, lastMaxDays, pharConfig.DispensingSystem == DispensingSystem.LotsPlus, true);
                    break;
                case DispensingSystem.Minfos:
                    result = MinfosScriptManager.LoadScripts(minfosConn, pharConfig.MinfosBusinessCode, patNum, lastMaxDays, 9999);
                    // As with NewMinfos, drug data is filled into the loaded table, here through
                    // the Minfos client and business code.
                    Dispensing.Helper.MinfosHelper.PopulateDrug(minfosConn, pharConfig.MinfosBusinessCode, result);
                    break;
                case DispensingSystem.DispenseWorks:
                    result = LotsScriptManager.LoadDispenseWorksSyncScripts(dwConnection, patNum, lastMaxDays);
                    break;
            }
            return result;
        }
        /// <summary>
        /// Static, yet it reads the static configuration, so an instance must have been constructed
        /// first or pharConfig is null. The Fred, Lots and DispenseWorks branches look up by
        /// patNum, while ZDispense, Aquarius, NewMinfos, FredNXT and Minfos use drcode.
        /// </summary>
        public static DataRow GetPatientDoctor(long patNum, string drcode)
        {
            DataRow drretval = null;
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                case DispensingSystem.FredPak:
                    drretval = PatientManager.GetDoctor(fredconn, patNum);
                    break;
                case DispensingSystem.Lots:
                    drretval = LotsService.Manager.LotsDoctorManager.GetDoctor(lotsconn, patNum, false);
                    break;
                case DispensingSystem.ZDispense:
                    drretval = _zAPIController.GetDoctorByPatientNumber(drcode);
                    break;
                case DispensingSystem.Aquarius:
                    drretval = AQWebDoctorManager.GetDoctor(drcode);
                    break;
                case DispensingSystem.NewMinfos:
                    drretval = NewMinfosDoctorManager.GetDoctor(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, drcode);
                    break;
                case DispensingSystem.FredNXT:
                    drretval = FredNXTDoctorManager.GetDoctorBydrCode(pharConfig.FredNXTAPIURL, pharConfig.FredNXTAccessKey, pharConfig.FredNXTSubscriptionKey, drcode, false);
                    break;
                case DispensingSystem.FredNXTPlus:
                    drretval = FredNXTDoctorManager.GetDoctorBydrCode(pharConfig.FredNXTAPIPlusURL, pharConfig.FredNXTAPIPlusKey, pharConfig.FredNXTSubscriptionPlusKey, drcode, true);
                    break;
                case DispensingSystem.LotsPlus:
                    drretval = LotsService.Manager.LotsDoctorManager.GetDoctor(lotsconn, patNum, true);
                    break;
                case DispensingSystem.Minfos:
                    drretval = MinfosDoctorManager.GetDoctorNew(minfosConn, drcode);
                    break;
                case DispensingSystem.DispenseWorks:
                    drretval = LotsService.Manager.LotsDoctorManager.GetDoctor(dwConnection, patNum, false);
                    break;
            }
            return drretval;
        }
        /// <summary>
        /// Only Fred and FredPak load allergies from fredconn; every other system gets an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, string> LoadAllergies()
        {
            var retval = new Dictionary<string, string>();
            if (pharConfig.DispensingSystem == DispensingSystem.Fred || pharConfig.DispensingSystem == DispensingSystem.FredPak)
            {
                retval = AllergyManager.LoadAllergies(fredconn);
            }
            return retval;
        }

        /// <summary>
        /// Only FredPak reads details, through fredPakConn; all other systems get null.
        /// </summary>
        public DataRow GetPatientsDetails(long patNum)
        {
            DataRow drretval = null;
            if (pharConfig.DispensingSystem == DispensingSystem.FredPak)
            {
                drretval = FredPakMedicationProfileManager.LoadPatDet(fredPakConn, patNum);
            }
            return drretval;
        }
        /// <summary>
        /// dateImported, genericCode and isQuickDispenseOn are used only by the Fred and FredPak
        /// branch. Systems without a case, such as Lots, LotsPlus, Aquarius and Minfos, receive a
        /// new empty RepeatManager.
        /// </summary>
        public RepeatManager GetRepeatsLeft(long patNum, string drugCode, DateTime? dateImported, string genericCode, bool isQuickDispenseOn, List<long> scriptNums = null)
        {
            long scriptNumber = -1;
            // Only ZDispense uses this value: scriptNums [101, 205, 150] gives 205, and a null or
            // empty list gives -1.
            if (scriptNums != null && scriptNums.Any()) scriptNumber = scriptNums.Max();
            RepeatManager result = new RepeatManager();
            try
            {
                switch (pharConfig.DispensingSystem)
                {
                    // Fred, FredPak
                    case DispensingSystem.Fred:
                    case DispensingSystem.FredPak:
                        result = new ScriptManager(fredconn).GetRepeatsLeft(patNum, drugCode, dateImported, genericCode, isQuickDispenseOn);
                        break;
                    // NewMinfos
                    case DispensingSystem.NewMinfos:
                        result = NewMinfosScriptManager.GetRepeatsLeft(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, patNum);
                        // The second PopulateDrug overload fills the drug data into the repeats
                        // that were just loaded, passing null where a table would go.
                        MinfosHelper.PopulateDrug(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, null, result.Repeats);
                        break;
                    // Z
                    case DispensingSystem.ZDispense:
                        result = _zAPIController.GetRepeatLeft(patNum, scriptNumber);
                        break;
                    // DispenseWorks
                    case DispensingSystem.DispenseWorks:
                        // DispenseWorks receives the whole list, which may be null, rather than
                        // its maximum.
                        result = LotsScriptManager.GetRepeatsLeft(dwConnection, patNum, scriptNums, false);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and whatever result holds at that moment is returned. If
                // PopulateDrug throws, that is the already loaded NewMinfos manager.
                logger.Error(ex);
            }
            return result;
        }


        /// <summary>
        /// Queues by ScriptCode through the NewMinfos settings whatever system is configured, and
        /// records the request in both the main log and the QScript log.
        /// </summary>
        public void QueueMinfosRepeat(Repeat repeat)
        {
            logger.Info("Queue Repeat: ScriptNumber={0}, ScriptCode={1}", repeat.ScriptNumber, repeat.ScriptCode);
            var qscriptLogger = NLog.LogManager.GetLogger("QScript");
            qscriptLogger.Info("Queue Repeat: ScriptNumber={0}, ScriptCode={1}", repeat.ScriptNumber, repeat.ScriptCode);
            NewMinfosScriptManager.QueueRepeat(pharConfig.MinfosServerURL, pharConfig.MinfosUserName, pharConfig.MinfosPassword, repeat.ScriptCode);
        }

        /// <summary>
        /// Aim: To find matched drug code in order to complete matched repeat
        /// Steps: Retrieve all Repeat's DrugCode and Barcode, Filter the mapped DrugDTO to get the mapped drug code, Assign repeat.Skip relative to the mapped drug code
        /// </summary>
        /// <param name="repeatManager"></param>
        /// <param name="drug"></param>
        /// <param name="drugDTOs"></param>
        public void UpdateNewMinfosRepeatManager(RepeatManager repeatManager, Drug drug, IEnumerable<DrugDTO> drugDTOs)
        {
            // Check repeat manager and repeats are not null or empty
            if (repeatManager == null || repeatManager.Repeats == null || repeatManager.Repeats.Count == 0) return;

            // drug must not be null, since its fields are read here before any repeat is examined.
            logger.Info("Script Drug Code: " + drug.Code + ", generic code: " + drug.GenericCode);
            // Caches the Skip decision per DrugCode and Barcode pair, so repeats sharing a pair
            // reuse it without scanning drugDTOs again.
            var repeatDrugCodeDictionary = new Dictionary<string, bool>();
            foreach (Repeat repeat in repeatManager.Repeats)
            {
                // Repeats missing either field keep their existing Skip value and are not logged.
                if (!string.IsNullOrEmpty(repeat.DrugCode) && !string.IsNullOrEmpty(repeat.Barcode))
                {
                    // 43255,PODBI100
                    // Check whether any one of the drugcode has mapped for the repeat barcode or drugcode
                    var key = repeat.DrugCode + "," + repeat.Barcode;
                    if (repeatDrugCodeDictionary.ContainsKey(key))
                    {
                        // Get boolean value from dictionary
                        repeat.Skip = repeatDrugCodeDictionary[key];
                    }
                    else
                    {
                        // Query
                        var mappedDrugDTO = drugDTOs.FirstOrDefault(x => x.DrugCode == repeat.DrugCode || x.APNCode == repeat.Barcode);

                        // Assign default Skip to true
                        repeat.Skip = true;

                        if (mappedDrugDTO != null)
                        {
                            logger.Info("Mapped drug: " + mappedDrugDTO.DrugCode + ", Generic Code: " + mappedDrugDTO.GenericCode);
                            // Filter any one of drug.Code is equal to DrugDTO.DrugCode
                            // or drug.GenericCode is equal to DrugDTO.GenericCode
                            if (drug.Code == mappedDrugDTO.DrugCode
                                || !string.IsNullOrWhiteSpace(drug.GenericCode)
                                    && !string.IsNullOrWhiteSpace(mappedDrugDTO.GenericCode)
                                    && drug.GenericCode == mappedDrugDTO.GenericCode)
                            {
                                // Repeats can be only apply to drug stored in the repeat has the same drug code or generic code
                                repeat.Skip = false;
                            }
                        }
                        // Add key, whether value into the dictionary
                        repeatDrugCodeDictionary.Add(key, repeat.Skip);
                    }
                    logger.Info("ScriptNumber: {0}, ScriptCode: {1}, Skip: {2}, DrugCode: {3}", repeat.ScriptNumber, repeat.ScriptCode, repeat.Skip, repeat.DrugCode);
                }
            } // End of foreach
        }

        /// <summary>
        /// Send scripts number who performs hit dispensing for Z Dispense system
        /// </summary>
        /// <param name="scriptIds"></param>
        public void ZApiBatchDispensing(List<string> scriptIds)
        {
            // scriptIds must not be null: string.Join throws on a null sequence before the
            // controller is called.
            logger.Info("Batch Dispensing script ids: " + string.Join(", ", scriptIds));
            _zAPIController.ZApiBatchDispensing(scriptIds);
        }

        /// <summary>
        /// Goes to the Z controller regardless of the configured system.
        /// </summary>
        public IEnumerable<string> GetScriptIds(List<long> scriptNumbers)
        {
            return _zAPIController.GetScriptIds(scriptNumbers);
        }

        /// <summary>
        /// Only Fred returns a table; every other system returns null rather than an empty table.
        /// </summary>
        public DataTable GetScripts(List<long> scriptNumbers)
        {
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                    return ScriptManager.GetScripts(fredconn, scriptNumbers);
            }
            return null;
        }

        /// <summary>
        /// Returns the distinct script numbers the back end reports for the given list. A null or
        /// empty input, an unsupported system, or a null back-end result all give an empty list.
        /// </summary>
        public IEnumerable<long> GetExistingActiveScriptNumbers(List<long> scriptNumbers)
        {
            if (scriptNumbers == null || !scriptNumbers.Any()) return new List<long>();

            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.Fred:
                    {
                        DataTable results = ScriptManager.GetScripts(fredconn, scriptNumbers);
                        if (results == null) return new List<long>();
                        // Each row's SRXNO is converted by CommUtils.ToI, and duplicates are
                        // removed.
                        return results.Rows.Cast<DataRow>().Select(row => CommUtils.ToI(row, "SRXNO")).Distinct().ToList();
                    }
                case DispensingSystem.ZDispense:
                    {
                        IEnumerable<ZService.Model.ZScript> zScripts = _zAPIController.GetScriptsByScriptNumbers(scriptNumbers);
                        // Null or inactive scripts are dropped. A ScriptNo that fails to parse
                        // becomes 0 and is then removed by the positive filter, so "12", "12",
                        // "abc" yields just 12.
                        if (zScripts == null) return new List<long>();
                        // Script No and Active from Z Dispense
                        return zScripts.Where(x => x != null && x.Active).Select(x => { long scriptNo; long.TryParse(x.ScriptNo, out scriptNo); return scriptNo; }).Distinct().Where(x => x > 0).ToList();
                    }
            }
            return new List<long>();
        }

        public Dictionary<string, object> GetScriptsOnDemand(Dictionary<string, string> filters)
        {
            switch (pharConfig.DispensingSystem)
            {
                case DispensingSystem.ZDispense:
                    return ZOnDemandScriptService.QueryScriptsOnDemand(
                        pharConfig.ZAPIServiceURL,
                        pharConfig.ZAPIUserName,
                        pharConfig.ZAPIVendorAccessKey,
                        pharConfig.ZAPIStoreAccessKey,
                        filters);
                // A null password is passed as an empty string, while the URL and user name are
                // passed as stored.
                case DispensingSystem.NewMinfos:
                    return NewMinfosOnDemandScriptService.QueryScriptsOnDemand(
                        pharConfig.MinfosServerURL,
                        pharConfig.MinfosUserName,
                        pharConfig.MinfosPassword ?? string.Empty,
                        filters);
                default:
                    // Unsupported systems get the failure dictionary built by ScriptOnDemandHelper
                    // instead of an exception.
                    return ScriptOnDemandHelper.Fail(filters, "On-demand script export is not supported for dispensing system " + pharConfig.DispensingSystem + ".");
            }
        }

        /// <summary>
        /// Fires when the lock file appears and closes the connections; the boolean result is
        /// ignored.
        /// </summary>
        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine(string.Format("Created: {0}", e.FullPath));
            CloseDispense();
        }

        /// <summary>
        /// Fires when the lock file is deleted. ConnectToDispense then finds it absent, opens
        /// fredconn and writes the indicator file again.
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine(string.Format("Deleted: {0}", e.FullPath));
            ConnectToDispense();
        }

        /// <summary>
        /// Sets up the watcher only once per instance, so repeated connects do not stack handlers.
        /// No SynchronizingObject is set, so the handlers run on thread-pool threads and touch the
        /// shared static connections from there.
        /// </summary>
        private void WatchLockFile(string filePath)
        {
            if (watcher == null)
            {
                watcher = new FileSystemWatcher();
                var lockFileDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(lockFileDir))
                {
                    // Creates the lock file's directory if needed, since the watcher's Path must
                    // name an existing directory.
                    Directory.CreateDirectory(lockFileDir);
                }
                watcher.Path = lockFileDir;
                watcher.Created += new FileSystemEventHandler(OnCreated);
                watcher.Deleted += new FileSystemEventHandler(OnDeleted);
                watcher.EnableRaisingEvents = true;
                // Restricts events to the lock file name, so other files in that directory trigger
                // nothing.
                watcher.Filter = Path.GetFileName(filePath);
            }
        }

        /// <summary>
        /// Creates an empty indicator file under the application folder, creating its directory
        /// first when the configured name includes a subfolder.
        /// </summary>
        private void WriteFredConnection()
        {
            var lockFilePath = Path.Combine(Application.StartupPath, fredConnectionIndicator);
            var lockFileDir = Path.GetDirectoryName(lockFilePath);
            if (!Directory.Exists(lockFileDir))
            {
                Directory.CreateDirectory(lockFileDir);
            }
            // File.Create truncates any existing file, and Dispose releases the handle at once,
            // leaving just an empty file on disk.
            File.Create(lockFilePath).Dispose();
        }

        /// <summary>
        /// Deletes the indicator only if present, so calling it when nothing was written does
        /// nothing.
        /// </summary>
        private void RemoveFredConnection()
        {
            var lockFilePath = Path.Combine(Application.StartupPath, fredConnectionIndicator);
            if (File.Exists(lockFilePath))
            {
                File.Delete(lockFilePath);
            }
        }

        /// <summary>
        /// Returns the connection string without its Password or Pwd entries, for logging; key
        /// lookup in the builder ignores case. "Provider=P;Data Source=S;Password=x" comes back
        /// with only the provider and data source, and a string the builder cannot parse yields an
        /// empty result.
        /// </summary>
        private static string MaskPassword(string connectionString)
        {
            try
            {
                var builder = new OleDbConnectionStringBuilder(connectionString ?? string.Empty);
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An explicit interface member, so callers need a using block or an IDisposable cast. It
        /// releases only the watcher, not the shared static connections.
        /// </summary>
        void IDisposable.Dispose()
        {
            watcher?.Dispose();
        }
    }
}
