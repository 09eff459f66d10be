// Stand-in for the maker's FredPak (FoxPro, OLE DB) library (see README, "Stand-ins"). Written, not run: Mono has no System.Data.OleDb.
using FredServices.Manager;
using OleDbDispensing;
using System.Data;
using System.Data.OleDb;

namespace FredPakService
{
    /// <summary>FredPak packs for Fred: its patients are Fred's PATIENT table, on the Fred connection the caller hands in.</summary>
    public static class FredPakPatientManager
    {
        public static DataTable LoadPatients(OleDbConnection conn, string nhCode, string patName, int max)
        {
            return PatientManager.LoadPatients(conn, nhCode, patName, max, null);
        }
    }

    /// <summary>FredPak patient details: table PATDET in the FredPak folder, one row per patient.</summary>
    public static class FredPakMedicationProfileManager
    {
        public static DataRow LoadPatDet(OleDbConnection fredPakConn, long patNum)
        {
            return Sql.First(Sql.Query(fredPakConn, "SELECT PDNUMBER AS PDNUMBER, PDACTIVE AS PDACTIVE, PTIMESLOT1 AS PTIMESLOT1, " +
                "PTIMESLOT2 AS PTIMESLOT2, PTIMESLOT3 AS PTIMESLOT3, PTIMESLOT4 AS PTIMESLOT4, PTIMESLOT5 AS PTIMESLOT5, " +
                "PTIMESLOT6 AS PTIMESLOT6, PTIMESLOT7 AS PTIMESLOT7, PTIMESLOT8 AS PTIMESLOT8, PDMEDICARE AS PDMEDICARE, " +
                "PDROOMNO AS PDROOMNO, PDDOCTOR AS PDDOCTOR, PDDOCPHNO AS DOCPHNO, PDNOTES AS PDNOTES, PDALLERGY AS PALLERGY " +
                "FROM PATDET WHERE PDNUMBER = ?", 1, (int)patNum));
        }
    }
}

namespace FredPakService.Manager
{
    /// <summary>A namespace with no type would not exist in the assembly.</summary>
    internal static class FredPakServiceManagerNamespace
    {
    }
}
