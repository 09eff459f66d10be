/*
 * Declares two enumerations: nineteen kinds of notification event, and three delivery choices of
 * web notification, email, or both together.
 */
namespace ObvoVo.Models
{
    /// <summary>
    /// Implicit values run from JobPrinting at 0 to DispenseSyncAutoCompleted at 18, so inserting a
    /// member renumbers every later one.
    /// </summary>
    public enum NotificationType
    {
        JobPrinting,
        StartDataMigration,
        DataMigrationComplete,
        PharmacyArchived,        
        FredScriptComplete,
        StartSync,
        EndSync,
        StartDispenseSyncManual,
        DispenseSyncManualCompleted,
        UploadPharmacy,
        UploadFacility,
        UploadPatient,
        UploadFoil,
        UploadDoctor,
        UploadPrescription,
        UploadMedchangehistory,
        UploadScript,
        StartDispenseSyncAuto,
        DispenseSyncAutoCompleted
    }
    public enum SendNotificationType
    {
        WebNoti,
        Email,
        WebNotiAndEmail
    }
}
