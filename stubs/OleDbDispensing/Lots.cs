// Stand-in for the maker's Lots / LotsPlus / DispenseWorks (SQL Server, OLE DB) library (see README, "Stand-ins"). Written, not run: Mono has no System.Data.OleDb.
using Common;
using OleDbDispensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace LotsService.Manager
{
    /// <summary>
    /// Tables Patients, Doctors, Scripts (one row per dispensing) and Drugs. The LotsPlus database
    /// (isPlus) also has Patients.MedicareExpiry, Patients.ATSI, Doctors.Mobile and Scripts.Deferred.
    /// DispenseWorks uses the Lots schema.
    /// </summary>
    public static class LotsPatientManager
    {
        private static string Select(bool isPlus)
        {
            return "p.PatientNo AS pnumber, 0 AS alreadyImported, p.FirstName AS pfirstname, p.Surname AS psurname, p.Sex AS psex, " +
                "p.Address AS paddress, p.Suburb AS psuburb, p.State AS pstate, p.Postcode AS ppostcode, p.RoomNo AS proomno, p.Title AS ptitle, " +
                "p.Notes AS pnotes, p.Allergies AS PALLERGY, p.Phone AS pphoneno, p.MedicareNo AS pmedicare, p.DateOfBirth AS pbirthdate, " +
                "p.ConcessionType AS PCONCTYPE, p.ConcessionNo AS PCONCNO, p.SafetyNetNo AS PSAFENTNO, p.WardNo AS PWARDNO, " +
                "p.PatientType AS PTYPE, p.RepeatNo AS PREPATNO, p.URNumber AS PURNUMBER, p.FacilityCode AS PNURSECODE, p.Email AS email, " +
                "p.CTGRegistered AS IsCTGRegistered" +
                (isPlus ? ", p.MedicareExpiry AS MedicareExpiryDate, p.ATSI AS AboriginalTorresStraitIslander" : "") + " FROM Patients p ";
        }

        /// <summary>Patients whose surname or first name holds patName, of facility nhCode when given, by name.</summary>
        public static DataTable LoadPatients(OleDbConnection conn, string nhCode, string patName, int max, bool isPlus)
        {
            var like = Sql.Like(patName);
            var home = (nhCode ?? string.Empty).Trim();
            return Sql.Query(conn, "SELECT TOP (?) " + Select(isPlus) +
                "WHERE (UPPER(p.Surname) LIKE ? OR UPPER(p.FirstName) LIKE ?) AND (? = '' OR p.FacilityCode = ?) ORDER BY p.Surname, p.FirstName", 0,
                max > 0 ? max : int.MaxValue, like, like, home, home);
        }

        public static DataRow GetPatient(OleDbConnection conn, int patNum, bool isPlus)
        {
            return Sql.First(Sql.Query(conn, "SELECT " + Select(isPlus) + "WHERE p.PatientNo = ?", 0, patNum));
        }
    }

    public static class LotsScriptManager
    {
        private static string Select(bool isPlus)
        {
            return "SELECT s.ScriptNo AS srxno, s.OriginalScriptNo AS sorigrxno, s.PatientNo AS spatno, s.Status AS sstatus, s.Quantity AS sqty, " +
                "s.DrugCode AS sdrugcode, d.GenericCode AS sgencode, d.Description AS sdrugdesc, d.AltDescription AS saltdesc, s.Directions AS ssigs, " +
                "s.DispenseDate AS sdispdate, s.PrescribedDate AS srxdate, s.MaxDispenses AS smaxdisp, s.DispenseNo AS sdispno, " +
                (isPlus ? "s.Deferred" : "CAST(0 AS bit)") + " AS sdeferred, s.IsMedChart AS IsMedChart, s.ScriptId AS SCRIPTCODE, " +
                "d.Schedule AS SCHEDULE, d.PackSize AS PACKSIZE, d.Barcode AS BARCODE, d.Strength AS STRENGTH " +
                "FROM Scripts s LEFT JOIN Drugs d ON d.DrugCode = s.DrugCode ";
        }

        /// <summary>The patient's scripts dispensed in the last lastMaxDays days; cancelled ones left out when excludeCancelled.</summary>
        public static DataTable LoadScripts(OleDbConnection conn, long patNum, int lastMaxDays, bool excludeCancelled, bool isPlus)
        {
            return Sql.Query(conn, Select(isPlus) + "WHERE s.PatientNo = ? AND s.DispenseDate >= ?" + (excludeCancelled ? " AND s.Cancelled = 0" : "") +
                " ORDER BY s.DispenseDate DESC", 0, patNum, DateTime.Today.AddDays(-lastMaxDays));
        }

        /// <summary>DispenseWorks sync: the patient's live scripts changed (dispensed or edited) in the last lastMaxDays days.</summary>
        public static DataTable LoadDispenseWorksSyncScripts(OleDbConnection conn, long patNum, int lastMaxDays)
        {
            return Sql.Query(conn, Select(false) + "WHERE s.PatientNo = ? AND s.ModifiedDate >= ? AND s.Cancelled = 0 ORDER BY s.DispenseDate DESC", 0,
                patNum, DateTime.Today.AddDays(-lastMaxDays));
        }

        /// <summary>Repeats of the patient's live script chains, only those holding one of scriptNumbers when given.</summary>
        public static RepeatManager GetRepeatsLeft(OleDbConnection conn, long patNum, List<long> scriptNumbers, bool isPlus)
        {
            return Sql.Repeats(Sql.Query(conn, Select(isPlus) + "WHERE s.PatientNo = ? AND s.Cancelled = 0", 0, patNum), scriptNumbers);
        }
    }

    /// <summary>The patient's doctor: Patients.DoctorCode in Doctors.</summary>
    public static class LotsDoctorManager
    {
        public static DataRow GetDoctor(OleDbConnection conn, long patNum, bool isPlus)
        {
            return Sql.First(Sql.Query(conn, "SELECT d.DoctorCode AS DRCODE, d.Surname AS DRSNAME, d.FirstName AS DRFNAME, " +
                (isPlus ? "d.Mobile" : "''") + " AS DRMOBILE, d.Fax AS DRFAXNO, d.Phone AS DRPHONENO, d.PrescriberNo AS DRPRESCNO, " +
                "d.State AS DRSTATE, d.Address AS DRADDRESS, d.Suburb AS DRSUBURB, d.Postcode AS DRPOSTCODE " +
                "FROM Doctors d INNER JOIN Patients p ON p.DoctorCode = d.DoctorCode WHERE p.PatientNo = ?", 1, patNum));
        }
    }
}
