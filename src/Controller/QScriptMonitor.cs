/*
 * Tracks the progress of a quick-dispense run by reading the DORPTS table and writing a JSON
 * status file into a folder under the application's startup path. One shared instance is
 * configured with the pharmacy paths. GetDoRepeats then takes a snapshot of the DORPTS rows, and
 * after that the watcher is enabled. Each change to DORPTS.DBF recounts the rows, and the drop in
 * count picks the snapshot row now being handled. That row's patient and script details are looked
 * up in the Fred database folder and saved to the status file. UpdateQScriptInfo writes totals
 * directly, and Reset starts a blank status.
 */
using ObvoVo.Models;
using Newtonsoft.Json;
using NLog;
using NLog.Fluent;
using PractiPakPlus.Tools;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Windows.Forms;



namespace ObvoVo.Controller
{
    public sealed class QScriptMonitor
    {
        /// <summary>
        /// volatile so that the null check outside the lock sees a fully built instance written by
        /// another thread.
        /// </summary>
        private static volatile QScriptMonitor instance;
        private static readonly object lockObject = new object();
        private Logger _logger = LogManager.GetLogger("QScriptMonitor");
        private const string FQM_FOLDER = "fred-qscript-monitor";
        private const string WAKEUP_FQM_FILE = "wake-up-fqm.txt";
        private const string QSCRIPT_INFO_FILE = "quick-dispense.txt";
        private const string DORPTS_FILE = "DORPTS.DBF";

        /// <summary>
        /// Status serialized to quick-dispense.txt. Its fields are filled in stages by
        /// UpdateQScriptInfo and the change handler, so a write can carry values left from earlier
        /// rows until Reset.
        /// </summary>
        private QScriptMonitorInfo _monitorInfo;
        private FileSystemWatcher _doRptWatcher;
        private OIPharmacyConfigDTO _pharmacyConfig;
        /// <summary>
        /// Snapshot of the DORPTS rows taken by GetDoRepeats; the change handler indexes into it,
        /// so it must be loaded before events are raised.
        /// </summary>
        private List<DoRpt> _doRpts;

        public QScriptMonitor()
        {
            _doRptWatcher = new FileSystemWatcher();
            _monitorInfo = new QScriptMonitorInfo();
        }

        public static QScriptMonitor Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner one stops two threads that both saw null from each creating an
                // instance.
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new QScriptMonitor();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Must run before WatchDoRptChange or any count, because the watcher path and both
        /// database folders come from pharmacyConfig; setting the watcher Path throws if the folder
        /// does not exist.
        /// </summary>
        public void Configuration(OIPharmacyConfigDTO pharmacyConfig)
        {
            _pharmacyConfig = pharmacyConfig;
            _doRptWatcher.Path = _pharmacyConfig.PathForDORPTS;
            _doRptWatcher.Filter = DORPTS_FILE;
            _doRptWatcher.Changed += new FileSystemEventHandler(DoRptFileChanged);
        }

        public void UpdateQScriptInfo(int totalScript, int indexSend)
        {
            _monitorInfo.Total = totalScript;
            _monitorInfo.Loading = indexSend;
         
            // Remaining is the live DORPTS row count, not a value from the caller; if counting
            // fails it becomes 0.
            _monitorInfo.Remaining = CountDoRepeatData();

            UpdateQscriptInfoToFile();
        }

        public void Reset()
        {
            // Only the in-memory status is cleared; the file keeps its old content until the next
            // write.
            _monitorInfo = new QScriptMonitorInfo();
        }

        public void WatchDoRptChange(bool enableRaisingEvents)
        {
            // Events fire only while this is true, and the handler needs both Configuration and
            // GetDoRepeats to have run.
            _doRptWatcher.EnableRaisingEvents = enableRaisingEvents;
        }

        public void DoRptFileChanged(object sender, FileSystemEventArgs e)
        {
            // Only content changes matter; rename, create and delete notifications are ignored.
            if(e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }

            if(Path.GetFileName(e.FullPath) != DORPTS_FILE)
            {
                return;
            }

            var qScriptRemaining = CountDoRepeatData();
            // The number of rows removed since the snapshot shows which row is in progress. For
            // example, a snapshot of 10 rows with 7 left gives index 10 - 7 - 1 = 2, the third
            // row. Because Count exceeds the remaining count inside this branch, the index is
            // never negative. When no rows were removed, the status is not touched.
            if(_doRpts.Count > qScriptRemaining)
            {
                var doRpt = _doRpts.ElementAtOrDefault(_doRpts.Count - qScriptRemaining - 1);
                GetQscriptInfoFromFred(doRpt, qScriptRemaining);
                UpdateQscriptInfoToFile();
            }
        }

        private void UpdateQscriptInfoToFile()
        {
            try
            {
                // Writes to one fixed file and overwrites it each time, so readers see only the
                // latest status; failures are logged and not rethrown.
                string fqmPath = string.Format(@"{0}\{1}\{2}", Application.StartupPath, FQM_FOLDER, QSCRIPT_INFO_FILE);
                Directory.CreateDirectory(Path.Combine(Application.StartupPath, FQM_FOLDER));
                var jsonString = JsonConvert.SerializeObject(_monitorInfo);
                File.WriteAllText(fqmPath, jsonString);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        public void GetDoRepeats()
        {
            _doRpts = LoadDoRepeatData();
        }

        private List<DoRpt> LoadDoRepeatData()
        {
            // Errors opening or reading propagate to the caller of GetDoRepeats; DPATNO is read as
            // a decimal and converted, which throws if it lies outside the int range.
            using (OleDbConnection conn = GetConnection(_pharmacyConfig.PathForDORPTS))
            {
                conn.Open();
                OleDbCommand command = conn.CreateCommand();
                List<DoRpt> doRpts = new List<DoRpt>();
                string sql = "SELECT DPATNO, DRPTNO FROM DORPTS";
                command.CommandText = sql;
                using (OleDbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DoRpt doRpt = new DoRpt();
                        doRpt.DPATNO = decimal.ToInt32(reader.GetDecimal(0));
                        doRpt.DRPTNO = reader.GetString(1);
                        doRpts.Add(doRpt);
                    }
                }
                return doRpts;
            }
        }

        private int CountDoRepeatData()
        {
            decimal quantity = 0;

            try
            {
                using (OleDbConnection conn = GetConnection(_pharmacyConfig.PathForDORPTS))
                {
                    conn.Open();
                    OleDbCommand command = conn.CreateCommand();
                    string sql = "SELECT COUNT(*) FROM DORPTS";
                    command.CommandText = sql;
                    // The count is read as a decimal. Any failure in opening, querying or casting
                    // leaves quantity at 0, so callers then see 0 remaining.
                    quantity = (decimal)command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }

            return decimal.ToInt32(quantity);
        }

        private void GetQscriptInfoFromFred(DoRpt doRpt, int remaining)
        {
            // Details come from the database in FredDataBaseFolder, not the DORPTS folder, keyed
            // by the row's patient number and repeat number.
            using (OleDbConnection conn = GetConnection(_pharmacyConfig.FredDataBaseFolder))
            {
                conn.Open();
                OleDbCommand command = conn.CreateCommand();

                // With no row, nothing is changed, including Remaining.
                if(doRpt != null)
                {
                    string queryPatientName = string.Format("SELECT PFIRSTNAME, PSURNAME  FROM PATIENT WHERE PNUMBER = {0}", doRpt.DPATNO);
                    command.CommandText = queryPatientName;
                    OleDbDataReader patientReader = command.ExecuteReader();

                    // Only the first matching patient is used; DBF text fields are space-padded,
                    // hence the Trim calls, giving "First, Surname".
                    if (patientReader.Read())
                    {
                        _monitorInfo.PatientName = string.Format("{0}, {1}", patientReader.GetString(0).Trim(), patientReader.GetString(1).Trim());
                    }

                    // The reader is closed before the same command is given new SQL and executed
                    // again.
                    patientReader.Close();

                    string query = string.Format("SELECT SRXNO, SRPTNO, SDRUGDESC, SALTDESC, SSIGS, SMAXDISP, SDISPNO, SQTY, SDRUGCODE, SSTATUS FROM SCRIPT WHERE SPATNO = {0} AND SRPTNO = ?", doRpt.DPATNO);
                    command.CommandText = query;
                    // The repeat number is bound as a positional parameter to the single ?
                    // placeholder.
                    command.Parameters.AddWithValue("?", doRpt.DRPTNO);
                    OleDbDataReader reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        _monitorInfo.OriginRx = reader.GetDecimal(0);
                        _monitorInfo.DrugName = string.Format("{0} ({1})", reader.GetString(2).ToZ(), reader.GetString(8).ToZ());
                        _monitorInfo.DrugDirection = reader.GetString(4).Trim();
                        // Shown as SMAXDISP/SDISPNO, so 5 and 2 give "5/2".
                        _monitorInfo.Repeats = string.Format("{0}/{1}", reader.GetDecimal(5), reader.GetDecimal(6));
                        _monitorInfo.Quantity = reader.GetDecimal(7);

                        string scriptType = reader.GetString(9).Trim();
                        // Status codes map to labels, and any other code gives an empty label.
                        if (scriptType == "A")
                        {
                            _monitorInfo.ScriptType = "Active";
                        }
                        else if (scriptType == "D")
                        {
                            _monitorInfo.ScriptType = "Deferred";
                        }
                        else if (scriptType == "O")
                        {
                            _monitorInfo.ScriptType = "Owing";
                        }
                        else
                        {
                            _monitorInfo.ScriptType = "";
                        }
                    }

                    reader.Close();

                    conn.Close();
                    _monitorInfo.Remaining = remaining;
                }
            }
        }

        private OleDbConnection GetConnection(string path)
        {
            // The data source is a folder, and table names in the SQL resolve to files inside it.
            return new OleDbConnection("Provider=vfpoledb;Data Source=" + path + ";Collating Sequence=machine;");
        }

        public void WakeQScriptMonitorUp()
        {
            string qScriptMonitorWakeUpFile = string.Format(@"{0}\{1}\{2}", Application.StartupPath, FQM_FOLDER, WAKEUP_FQM_FILE);

            Directory.CreateDirectory(Path.Combine(Application.StartupPath, FQM_FOLDER));
            // Create makes a new empty file or truncates an existing one; Dispose releases the
            // handle at once, so the file is not left locked.
            File.Create(qScriptMonitorWakeUpFile).Dispose();
        }
    }
}
