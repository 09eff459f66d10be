/*
 * Writes quick-dispense repeat records into a FoxPro free table, DORPTS.DBF, and reads remaining
 * repeats from the dispensing data folder, in both cases through the vfpoledb OLE DB provider. The
 * two folders are fixed at construction: FredDataPath for reading repeats and DoRptsPath for the
 * DORPTS table. Reset first makes sure the table exists with DPATNO and DRPTNO columns and then
 * empties it. Save inserts one row; if the insert fails, it recreates the table when its
 * structure is wrong and retries once. Every insert also ensures a norptprn.dat marker file in a
 * data folder beside DoRptsPath, which the log describes as disabling printing.
 */
using FredServices.Exceptions;
using FredServices.Manager;
using System;
using System.Data.OleDb;
using System.IO;
using Common;
using NLog;
using System.Linq;

namespace ObvoVo.Models
{
    public class AlnoVioSyncFredQscript
    {
        private const string DORPTS_DBF = "DORPTS.DBF";
        private const string NORPTPRN_DAT = "norptprn.dat";
        /// <summary>
        /// Field widths for the created table: DPATNO holds a number of up to six digits and DRPTNO
        /// a six-character string.
        /// </summary>
        private const int PATIENT_NUMBER_SIZE = 6;
        private const int REPEAT_CODE_SIZE = 6;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public string FredDataPath { get; }
        public string DoRptsPath { get; }

        /// <summary>
        /// Both folders are required. Null or empty throws ArgumentNullException, so an instance
        /// always holds non-empty path strings.
        /// </summary>
        public AlnoVioSyncFredQscript(string fredDataPath, string doRptsPath)
        {
            if (string.IsNullOrEmpty(fredDataPath))
                throw new ArgumentNullException("fredDataPath", "FRED data path cannot be null or empty");
            if (string.IsNullOrEmpty(doRptsPath))
                throw new ArgumentNullException("doRptsPath", "DORPTS path cannot be null or empty");

            FredDataPath = fredDataPath;
            DoRptsPath = doRptsPath;
        }

        /// <summary>
        /// Data Source is a folder, so tables are addressed by file name within it. Each call
        /// returns a new, unopened connection that the caller must open and dispose.
        /// </summary>
        private OleDbConnection GetConnection(string path)
        {
            return new OleDbConnection($"Provider=vfpoledb;Data Source={path};Collating Sequence=machine;");
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, including a failed table recreation,
        /// and logs the error with the patient number.
        /// </summary>
        public bool Save(int patientNumber, string repeatCode)
        {
            try
            {
                SaveToDORPTS(patientNumber, repeatCode);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error saving quick dispense information for patient {PatientNumber}", patientNumber);
                return false;
            }
        }

        /// <summary>
        /// Opens a connection to FredDataPath, asks ScriptManager for the repeats left for this
        /// patient and drug, and picks one with OldestRepeat using monthToExpired. Unlike Save,
        /// this method lets errors propagate to the caller.
        /// </summary>
        public Repeat GetRepeatInformation(int patientNumber, string drugCode, DateTime? dateImported, string genericCode, bool isQuickDispenseOn, int monthToExpired)
        {
            using (var conn = GetConnection(FredDataPath))
            {
                conn.Open();
                using (var scriptManager = new ScriptManager(conn))
                {
                    var repeat = scriptManager.GetRepeatsLeft(patientNumber, drugCode, dateImported, genericCode, isQuickDispenseOn)
                        .OldestRepeat(monthToExpired);

                    // No matching repeat gives null.
                    if (repeat == null)
                        return null;

                    // An invalid repeat is still returned, but with an empty RepeatCode. Callers
                    // must therefore check the code, not just null.
                    if (!repeat.IsValid)
                        repeat.RepeatCode = string.Empty;

                    return repeat;
                }
            }
        }

        /// <summary>
        /// Inserts one patient and repeat-code row. The marker file is created before the insert,
        /// so it exists even if the insert then fails.
        /// </summary>
        private void SaveToDORPTS(int patientNumber, string repeatCode)
        {
            using (var conn = GetConnection(DoRptsPath))
            {
                conn.Open();
                makeSureNORPTPRN_DATExists();
                // OLE DB binds ? placeholders by position. The parameter names below are only
                // labels, and the order of the Add calls must match the column list.
                var sqlCommand = "INSERT INTO DORPTS (DPATNO, DRPTNO) VALUES (?, ?)";
                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sqlCommand;
                        cmd.Parameters.AddWithValue("@DPATNO", patientNumber);
                        cmd.Parameters.AddWithValue("@DRPTNO", repeatCode);
                        cmd.ExecuteNonQuery();
                    }
                    _logger.Info("Saved quick dispense record for patient {PatientNumber} with repeat code {RepeatCode}", patientNumber, repeatCode);
                    return;
                }
                catch (OleDbException ex)
                {
                    // If error, recreate the table when its structure is wrong
                    _logger.Warn("DORPTS table has incorrect structure. Error: {Error}", ex.Message);
                    // Only a table missing DPATNO or DRPTNO is recreated, dropping its rows, before the retry.
                    EnsureDORPTSTableStructure(conn);

                    // Try the insert again
                    using (var cmd = conn.CreateCommand())
                    {
                        // There is only one retry: if this insert also fails, the exception leaves
                        // the method and Save reports false.
                        cmd.CommandText = sqlCommand;
                        cmd.Parameters.AddWithValue("@DPATNO", patientNumber);
                        cmd.Parameters.AddWithValue("@DRPTNO", repeatCode);
                        cmd.ExecuteNonQuery();
                    }
                    _logger.Info("Successfully saved quick dispense record after table recreation");
                }
            }
        }

        /// <summary>
        /// Called by Reset and after a failed insert. If the file is missing it creates the table;
        /// otherwise it reads the column schema and recreates the table when DPATNO or DRPTNO is
        /// absent. Only column names are compared, not types or widths.
        /// </summary>
        private void EnsureDORPTSTableStructure(OleDbConnection conn)
        {
            var dorptsFilePath = Path.Combine(DoRptsPath, DORPTS_DBF);

            if (!File.Exists(dorptsFilePath))
            {
                // If the table doesn't exist, create it with proper structure
                CreateDORPTSTable(conn);
                return;
            }

            // Check if the table structure is correct
            try
            {
                // The restriction passes the full path of DORPTS.DBF as the table name.
                var columns = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Columns,
                    new object[] { null, null, dorptsFilePath, null });

                bool hasDPATNO = false;
                bool hasDRPTNO = false;

                // Check if the columns exist with the correct names
                foreach (System.Data.DataRow row in columns.Rows)
                {
                    // Upper-casing makes the match case-insensitive, so a column reported as
                    // dpatno still counts.
                    var columnName = row["COLUMN_NAME"].ToString();
                    if (columnName.ToUpper() == "DPATNO")
                        hasDPATNO = true;
                    if (columnName.ToUpper() == "DRPTNO")
                        hasDRPTNO = true;
                }

                if (!hasDPATNO || !hasDRPTNO)
                {
                    // Structure is wrong, recreate the table
                    RecreateDORPTSTable(conn);
                }
            }
            catch (OleDbException ex)
            {
                // If there's an error checking the structure, recreate the table
                _logger.Warn("DORPTS table has incorrect structure. Error: {Error}", ex.Message);
                RecreateDORPTSTable(conn);
            }
        }

        /// <summary>
        /// Drops and recreates DORPTS, losing all its rows. If the drop fails, creation is skipped,
        /// and the error is logged and rethrown so that callers see it.
        /// </summary>
        private void RecreateDORPTSTable(OleDbConnection conn)
        {
            try
            {
                // Try to drop the existing table
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DROP TABLE DORPTS.DBF";
                    cmd.ExecuteNonQuery();
                }

                // Create the table with correct structure
                CreateDORPTSTable(conn);
                _logger.Info("Successfully recreated DORPTS table with correct structure");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to recreate DORPTS table");
                throw;
            }
        }

        private void CreateDORPTSTable(OleDbConnection conn)
        {
            // With the size constants this builds CREATE TABLE DORPTS.DBF ( DPATNO N(6), DRPTNO
            // C(6) ) in the folder of the connection, which every caller opens on DoRptsPath.
            var createTableCommand = $"CREATE TABLE DORPTS.DBF ( " +
                $"DPATNO N({PATIENT_NUMBER_SIZE}), " +
                $"DRPTNO C({REPEAT_CODE_SIZE}) )";

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = createTableCommand;
                cmd.ExecuteNonQuery();
                _logger.Info("Created DORPTS.DBF table with correct structure");
            }
        }

        /// <summary>
        /// The structure check runs on its own connection. That connection is closed before
        /// DeleteItem opens another one to remove the rows. Any failure is logged and rethrown.
        /// </summary>
        public void Reset()
        {
            try
            {
                // Ensure the DORPTS table exists with proper structure before trying to delete from it
                using (var conn = GetConnection(DoRptsPath))
                {
                    conn.Open();
                    EnsureDORPTSTableStructure(conn);
                }

                // A DELETE with no WHERE clause targets every row of DORPTS.
                DeleteItem("DELETE FROM DORPTS");
                _logger.Info("Reset DORPTS table");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error resetting DORPTS table");
                throw;
            }
        }

        /// <summary>
        /// Runs the given statement on a fresh DoRptsPath connection; Reset is its only caller in
        /// this class.
        /// </summary>
        private void DeleteItem(string sqlCommand)
        {
            using (var connection = GetConnection(DoRptsPath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sqlCommand;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds DoRptsPath\..\data\norptprn.dat, a data folder beside DoRptsPath. For example,
        /// with DoRptsPath C:\Pharm\Rpts the file is C:\Pharm\data\norptprn.dat. The folder and an
        /// empty file are created only when absent, so repeated calls do nothing more.
        /// </summary>
        public void makeSureNORPTPRN_DATExists()
        {
            string filePath = Path.Combine(DoRptsPath, "..", "data", NORPTPRN_DAT);
            if (!File.Exists(filePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, string.Empty);
                _logger.Info("Created NORPTPRN.DAT file to disable printing");
            }
        }

        /// <summary>
        /// Uses the same path as above. It deletes only when the file is present, so the call does
        /// nothing if the marker is already gone.
        /// </summary>
        public void makeSureNORPTPRN_DATNotPresent()
        {
            string filePath = Path.Combine(DoRptsPath, "..", "data", NORPTPRN_DAT);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.Info("Removed NORPTPRN.DAT file to enable printing");
            }
        }

        /// <summary>
        /// Reports whether the marker exists, without changing it, using the same path.
        /// </summary>
        public bool IsNORPTPRN_DATPresent()
        {
            string filePath = Path.Combine(DoRptsPath, "..", "data", NORPTPRN_DAT);
            return File.Exists(filePath);
        }
    }
}
