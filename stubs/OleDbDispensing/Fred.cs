// Stand-in for the maker's Fred (FoxPro, OLE DB) library (see README, "Stand-ins"). Written, not run: Mono has no System.Data.OleDb.
using Common;
using OleDbDispensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace FredServices
{
}

namespace FredServices.Exceptions
{
    /// <summary>A namespace with no type would not exist in the assembly.</summary>
    internal static class FredServicesExceptionsNamespace
    {
    }
}

namespace FredServices.Manager
{
    /// <summary>
    /// Fred scripts: FoxPro table SCRIPT (one row per dispensing; SSTATUS 'C' = cancelled) joined to DRUG.
    /// Dates are compared as DTOS() strings so date and datetime fields both work; numbers go as int.
    /// </summary>
    public class ScriptManager : IDisposable
    {
        internal const string Select = "SELECT S.SRXNO AS srxno, S.SORIGRXNO AS sorigrxno, S.SPATNO AS spatno, S.SSTATUS AS sstatus, S.SQTY AS sqty, " +
            "S.SDRUGCODE AS sdrugcode, S.SGENCODE AS sgencode, S.SDRUGDESC AS sdrugdesc, S.SALTDESC AS saltdesc, S.SSIGS AS ssigs, " +
            "S.SDISPDATE AS sdispdate, S.SRXDATE AS srxdate, S.SMAXDISP AS smaxdisp, S.SDISPNO AS sdispno, S.SDEFERRED AS sdeferred, " +
            "S.SMEDCHART AS IsMedChart, D.DSCHEDULE AS SCHEDULE, D.DPACKSIZE AS PACKSIZE, D.DBARCODE AS BARCODE, D.DSTRENGTH AS STRENGTH " +
            "FROM SCRIPT S LEFT OUTER JOIN DRUG D ON D.DCODE = S.SDRUGCODE ";

        private readonly OleDbConnection _conn;

        public ScriptManager(OleDbConnection conn)
        {
            _conn = conn;
        }

        /// <summary>
        /// The patient's script chains, optionally only those of drugCode or genericCode and dispensed
        /// since dateImported. Deferred scripts (owing, held at the pharmacy) count only with quick dispense on.
        /// </summary>
        public RepeatManager GetRepeatsLeft(long patNum, string drugCode, DateTime? dateImported, string genericCode, bool isQuickDispenseOn)
        {
            var sql = Select + "WHERE S.SPATNO = ? AND S.SSTATUS <> 'C'";
            var values = new List<object> { (int)patNum };
            if (!string.IsNullOrWhiteSpace(drugCode) && !string.IsNullOrWhiteSpace(genericCode))
            {
                sql += " AND (ALLTRIM(S.SDRUGCODE) == ? OR ALLTRIM(S.SGENCODE) == ?)";
                values.Add(drugCode.Trim());
                values.Add(genericCode.Trim());
            }
            else if (!string.IsNullOrWhiteSpace(drugCode))
            {
                sql += " AND ALLTRIM(S.SDRUGCODE) == ?";
                values.Add(drugCode.Trim());
            }
            if (dateImported.HasValue)
            {
                sql += " AND DTOS(S.SDISPDATE) >= ?";
                values.Add(dateImported.Value.ToString("yyyyMMdd"));
            }
            if (!isQuickDispenseOn)
            {
                sql += " AND NOT S.SDEFERRED";
            }
            return Sql.Repeats(Sql.Query(_conn, sql, 0, values.ToArray()), null);
        }

        /// <summary>The connection belongs to the caller; nothing else is held.</summary>
        public void Dispose()
        {
        }

        public static DataTable LoadScripts(OleDbConnection conn, long patNum, int lastMaxDays)
        {
            return Sql.Query(conn, Select + "WHERE S.SPATNO = ? AND DTOS(S.SDISPDATE) >= ? ORDER BY sdispdate DESC", 0,
                (int)patNum, DateTime.Today.AddDays(-lastMaxDays).ToString("yyyyMMdd"));
        }

        /// <summary>The scripts among scriptNumbers that exist and are not cancelled.</summary>
        public static DataTable GetScripts(OleDbConnection conn, List<long> scriptNumbers)
        {
            if (scriptNumbers == null || scriptNumbers.Count == 0)
            {
                return new DataTable();
            }
            return Sql.Query(conn, Select + "WHERE S.SRXNO IN (" + Sql.Marks(scriptNumbers.Count) + ") AND S.SSTATUS <> 'C'", 0,
                scriptNumbers.Select(n => (object)(int)n).ToArray());
        }
    }

    /// <summary>
    /// Fred patients: table PATIENT (PNURSECODE = nursing home code), doctors: table DOCTOR, the
    /// prescriber of the patient's latest script. Closing-the-Gap registrations: table CTGPAT in the CTG folder.
    /// </summary>
    public static class PatientManager
    {
        private const string Select = "SELECT P.PNUMBER AS pnumber, P.PFIRSTNAME AS pfirstname, P.PSURNAME AS psurname, P.PSEX AS psex, " +
            "P.PADDRESS AS paddress, P.PSUBURB AS psuburb, P.PSTATE AS pstate, P.PPOSTCODE AS ppostcode, P.PROOMNO AS proomno, " +
            "P.PTITLE AS ptitle, P.PNOTES AS pnotes, P.PALLERGY AS PALLERGY, P.PPHONENO AS pphoneno, P.PMEDICARE AS pmedicare, " +
            "P.PBIRTHDATE AS pbirthdate, P.PCONCTYPE AS PCONCTYPE, P.PCONCNO AS PCONCNO, P.PSAFENTNO AS PSAFENTNO, P.PWARDNO AS PWARDNO, " +
            "P.PTYPE AS PTYPE, P.PREPATNO AS PREPATNO, P.PURNUMBER AS PURNUMBER, P.PNURSECODE AS PNURSECODE, P.PEMAIL AS email " +
            "FROM PATIENT P ";

        /// <summary>Patients whose surname or first name holds patName, of nursing home nhCode when given, by name.</summary>
        public static DataTable LoadPatients(OleDbConnection conn, string nhCode, string patName, int max, OleDbConnection ctgConn)
        {
            var like = Sql.Like(patName);
            var byHome = !string.IsNullOrWhiteSpace(nhCode);
            var sql = Select + "WHERE (UPPER(P.PSURNAME) LIKE ? OR UPPER(P.PFIRSTNAME) LIKE ?)" + (byHome ? " AND ALLTRIM(P.PNURSECODE) == ?" : "") + " ORDER BY psurname, pfirstname";
            var table = byHome ? Sql.Query(conn, sql, max, like, like, nhCode.Trim()) : Sql.Query(conn, sql, max, like, like);
            return AddFlags(table, ctgConn);
        }

        public static DataRow GetPatient(OleDbConnection conn, int patNum, OleDbConnection ctgConn)
        {
            return Sql.First(AddFlags(Sql.Query(conn, Select + "WHERE P.PNUMBER = ?", 0, patNum), ctgConn));
        }

        public static DataRow GetDoctor(OleDbConnection conn, long patNum)
        {
            return Sql.First(Sql.Query(conn, "SELECT D.DRCODE AS DRCODE, D.DRSNAME AS DRSNAME, D.DRFNAME AS DRFNAME, D.DRMOBILE AS DRMOBILE, " +
                "D.DRFAXNO AS DRFAXNO, D.DRPHONENO AS DRPHONENO, D.DRPRESCNO AS DRPRESCNO, D.DRSTATE AS DRSTATE, D.DRADDRESS AS DRADDRESS, " +
                "D.DRSUBURB AS DRSUBURB, D.DRPOSTCODE AS DRPOSTCODE, S.SRXDATE AS SRXDATE " +
                "FROM DOCTOR D INNER JOIN SCRIPT S ON S.SDRCODE = D.DRCODE WHERE S.SPATNO = ? ORDER BY SRXDATE DESC", 1, (int)patNum));
        }

        /// <summary>Adds alreadyImported (0) and IsCTGRegistered (patient listed in CTGPAT; false without a CTG connection).</summary>
        private static DataTable AddFlags(DataTable patients, OleDbConnection ctgConn)
        {
            var registered = ctgConn == null ? new HashSet<long>()
                : new HashSet<long>(Sql.Query(ctgConn, "SELECT CPNUMBER FROM CTGPAT", 0).Rows.Cast<DataRow>().Select(r => Sql.Num(r, "CPNUMBER")));
            patients.Columns.Add("alreadyImported", typeof(int));
            patients.Columns.Add("IsCTGRegistered", typeof(bool));
            foreach (DataRow row in patients.Rows)
            {
                row["alreadyImported"] = 0;
                row["IsCTGRegistered"] = registered.Contains(Sql.Num(row, "pnumber"));
            }
            return patients;
        }
    }

    /// <summary>Fred allergy codes: table ALLERGY (ACODE, ADESC), code to description.</summary>
    public static class AllergyManager
    {
        public static Dictionary<string, string> LoadAllergies(OleDbConnection conn)
        {
            var result = new Dictionary<string, string>();
            foreach (DataRow row in Sql.Query(conn, "SELECT ACODE, ADESC FROM ALLERGY", 0).Rows)
            {
                result[Sql.Str(row, "ACODE")] = Sql.Str(row, "ADESC");
            }
            return result;
        }
    }
}
