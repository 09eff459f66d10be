/*
 * Queued-script shape with a 64-bit patient id, patient names, group name and double balance.
 * PatientImportedDate is nullable, so a patient not yet imported has no date.
 */
using System;

namespace ObvoVo.Models
{
    public class MinfosQScript
    {
        public string PrescriptionId { get; set; }
        public Int64 ExternalPatientId { get; set; }
        public Nullable<DateTime> PatientImportedDate { get; set; }
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public int MonthToExpireDrug { get; set; }
        public string GenericCode { get; set; }
        public string PatientFistName { get; set; }
        public string PatientLastName { get; set; }
        public double Balance { get; set; }
        public string PatientGroupName { get; set; } 
    }
}
