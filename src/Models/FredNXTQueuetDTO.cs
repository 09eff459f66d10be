/*
 * Carries one prescription queue entry: script ids, dispense and prescribed dates, prescriber,
 * patient details, store and repeat counts. It can be created empty and filled by hand, or built
 * straight from a DataRow of a query result. ScriptDTO holds one through its FredNXTQueue
 * property.
 */
using System;
using System.Data;
using PractiPakPlus.Tools;

namespace ObvoVo.Models
{
    public class FredNXTQueuetDTO
    {
        public FredNXTQueuetDTO() { }

        /// <summary>
        /// Fills properties by column name through Utils helpers; FacilityName, PackingGroup and
        /// DirectionsFull are not read here and stay null until assigned.
        /// </summary>
        public FredNXTQueuetDTO(DataRow dr)
        {
            this.ErxScriptId = Utils.ToZ(dr, "ErxScriptId");
            this.ScriptNumber = Utils.ToI(dr, "ScriptNumber");
            this.DispenseDate = Utils.ToDT(dr, "DispenseDate");
            // Indexes the row directly, so the row's table must contain a PrescriberName column or
            // the DataRow indexer throws ArgumentException.
            this.PrescriberName = Utils.ToZ(dr["PrescriberName"]);
            this.PrescribedDate = Utils.ToDT(dr, "PrescribedDate");
            this.PatientFirstName = Utils.ToZ(dr, "PatientFirstName");
            this.PatientLastName = Utils.ToZ(dr, "PatientLastName");
            this.PatientAddress = Utils.ToZ(dr, "PatientAddress");
            this.PatientGender = Utils.ToZ(dr, "PatientGender");
            this.PatientDateOfBirth = Utils.ToDT(dr, "PatientDateOfBirth");
            this.StoreNumber = Utils.ToZ(dr, "StoreNumber");
            this.RepeatNumber = Utils.ToI(dr, "RepeatNumber");
            this.Repeats = Utils.ToI(dr, "Repeats");
            this.Description = Utils.ToZ(dr, "Description");
            // Every instance built from a row gets ScriptFormat 0, whatever the row holds.
            this.ScriptFormat = 0;
        }
        public string ErxScriptId { get; set; }
        public int ScriptNumber { get; set; }
        public DateTime DispenseDate { get; set; }
        public string PrescriberName { get; set; }
        public DateTime PrescribedDate { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string PatientAddress { get; set; }
        public string PatientGender { get; set; }
        public DateTime PatientDateOfBirth { get; set; }
        public string StoreNumber { get; set; }
        public string FacilityName { get; set; }
        public string PackingGroup { get; set; }
        public int RepeatNumber { get; set; }
        public int Repeats { get; set; }
        public string Description { get; set; }
        public string DirectionsFull { get; set; }
        public int ScriptFormat {get; set; }


    }
}
