/*
 * Holds one queued script: prescription and external patient ids, drug and generic codes, dispense
 * code, ward, an expiry month count and a nullable import date.
 */
using System;

namespace ObvoVo.Models
{
    public class FredQScript
    {
        public string PrescriptionId { get; set; }
        public int ExternalPatientId { get; set; }
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public string GenericCode { get; set; }
        public Nullable<DateTime> PatientImportedDate { get; set; }
        public string DispenseCode { get; set; }
        public string Ward { get; set; }
        public int MonthToExpireDrug { get; set; }

    }
}
