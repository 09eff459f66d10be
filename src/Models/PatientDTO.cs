/*
 * Holds one patient's demographic, Medicare, concession, ward, repeat and contact details. It is
 * built empty or from a DataRow whose column names follow a p-prefixed scheme in mixed case.
 * Optional columns are checked for before reading, and Doctor and DispensingSystem are left for
 * the caller to assign.
 */
using System;
using System.Data;
using Common;
using PractiPakPlus.Tools;

namespace ObvoVo.Models
{
    public class PatientDTO
    {
        public PatientDTO() { }

        /// <summary>
        /// Doctor, DispensingSystem, Status, InHospital, Deceased, NewlyImported, Notes and Photo
        /// are not read here and keep their defaults until assigned.
        /// </summary>
        public PatientDTO(DataRow dr)
        {
            // PatNumber is a 64-bit value; HasImported comes from the alreadyImported column.
            this.PatNumber = Utils.TOL(dr, "pnumber");            
            this.HasImported = Utils.ToBool(dr, "alreadyImported");
            this.FirstName = Utils.ToZ(dr, "pfirstname");
            this.LastName = Utils.ToZ(dr, "psurname");
            this.Gender = Utils.ToZ(dr, "psex");
            this.Address = Utils.ToZ(dr, "paddress");
            this.Suburb = Utils.ToZ(dr, "psuburb");
           
            this.State = Utils.ToZ(dr, "pstate");
            this.Room = Utils.ToZ(dr, "proomno");
            this.Title = Utils.ToZ(dr, "ptitle");

            // DrCode is taken from the pnotes column, while Notes itself stays unset.
            this.DrCode = Utils.ToZ(dr, "pnotes");
            this.Allergy = Utils.ToZ(dr, "PALLERGY");
            this.PhoneNum = Utils.ToZ(dr, "pphoneno");
            this.Medicare = Utils.ToZ(dr, "pmedicare");
            this.Postcode = Utils.ToZ(dr, "ppostcode");
            this.Dob = Utils.ToDT(dr, "pbirthdate");
            
            this.ConcessionType = Utils.ToZ(dr, "PCONCTYPE");
            this.ConcessionNumber = Utils.ToZ(dr, "PCONCNO");
            this.SafeNetNumber = Utils.ToZ(dr, "PSAFENTNO");
            this.WardNumber = Utils.ToZ(dr, "PWARDNO");
            this.RepeatType = Utils.ToZ(dr, "PTYPE");
            this.RepeatNumber = Utils.ToZ(dr, "PREPATNO");
            this.URNumber = Utils.ToZ(dr, "PURNUMBER");
            this.DispenseCode = Utils.ToZ(dr, "PNURSECODE");
            this.Email = Utils.ToZ(dr, "email");
            // Stays an empty string unless the optional column exists, holds a non-empty value and
            // that value's year is after 1900. A year of 1900 or earlier counts as no expiry; a
            // later one keeps only month and year.
            string medicareExpiry = "";
            // Convert.ToString turns DBNull into an empty string, so a null cell skips the block;
            // a non-date string makes Convert.ToDateTime throw FormatException.
            if (dr.Table.Columns.Contains("MedicareExpiryDate") && !String.IsNullOrEmpty(Convert.ToString(dr["MedicareExpiryDate"])))
            {
                if (Convert.ToDateTime(dr["MedicareExpiryDate"]).Year > 1900)
                {
                    // In the MM/yyyy custom format the slash is replaced by the current culture's
                    // date separator.
                    medicareExpiry = Utils.ToDT(dr, "MedicareExpiryDate").ToString("MM/yyyy");
                }
            }
            // When this column is absent, the property keeps its default of false.
            if (dr.Table.Columns.Contains("AboriginalTorresStraitIslander"))
            {
                this.AboriginalTorresStraitIslander = Utils.ToBool(dr, "AboriginalTorresStraitIslander");
            }
            this.MedicareExpiry = medicareExpiry;
            // Read without a column check, unlike the two optional columns handled above.
            this.IsCTGRegistered = Utils.ToBool(dr, "IsCTGRegistered");
        }

        public Int64 PatNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public DateTime Dob { get; set; }
        public string Address { get; set; }
        public string Suburb { get; set; }
        public string Room { get; set; }
        public string Title { get; set; }
        public string Allergy { get; set; }
        public string PhoneNum { get; set; }
        public string Medicare { get; set; }
        public string Postcode { get; set; }
        public string DrCode { get; set; }        
        public DoctorDTO Doctor { get; set; }
        public bool HasImported { get; set; }
        public string ConcessionType { get; set; }
        public string ConcessionNumber { get; set; }
        public string SafeNetNumber { get; set; }
        public string WardNumber { get; set; }
        public string RepeatType { get; set; }
        public string RepeatNumber { get; set; }
        public string URNumber { get; set; }
        public string DispenseCode { get; set; }
        public string State { get; set; }
        public DispensingSystem DispensingSystem { get; set; }  
        public bool Status { get; set; }
        public bool InHospital { get; set; }
        public bool Deceased { get; set; }     
        public bool NewlyImported { get; set; }     
        public string Notes { get; set; }
        public string Photo { get; set; }
        public string Email { get; set; }
        public string MedicareExpiry { get; set; }
        public bool IsCTGRegistered { get; set; }
        public bool AboriginalTorresStraitIslander { get; set; }
    }
}
