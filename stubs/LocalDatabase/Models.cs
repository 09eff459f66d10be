// Stand-in for the maker's PractiPakPlus.DatabaseModels library: the local pharmacy database entities (see README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.ActiveRecord;
using Newtonsoft.Json;

namespace PractiPakPlus.DatabaseModels
{
    public class Pharmacy : ActiveRecordBase<Pharmacy>
    {
        public string id { get; set; }
        public int ID => Id;
        public Guid PharmacyGuid { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }

        public static Pharmacy FindByGuid(Guid pharmacyGuid) => FindAll(x => x.PharmacyGuid == pharmacyGuid).FirstOrDefault();
    }

    public class Facility : ActiveRecordBase<Facility>
    {
        public string id { get; set; }
        public int PharmacyId { get; set; }
        public string Name { get; set; }
        public string DispenseCode { get; set; }
        public string Address { get; set; }

        [JsonIgnore]
        public Patient[] Patients => Patient.FindAll(x => x.FacilityId == Id);

        public static List<Facility> FindFacilityByPharmacy(Guid pharmacyGuid)
        {
            Pharmacy pharmacy = Pharmacy.FindByGuid(pharmacyGuid);
            return FindAll(x => pharmacy != null && x.PharmacyId == pharmacy.Id).ToList();
        }

        public static Facility[] FindByDispenseCode(string dispenseCode) => FindAll(x => x.DispenseCode == dispenseCode);
    }

    public class Patient : ActiveRecordBase<Patient>
    {
        public string id { get; set; }
        public int FacilityId { get; set; }
        public int DoctorId1 { get; set; } = -1;
        public int DoctorId2 { get; set; } = -1;
        public long FredPatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Fullname => $"{FirstName} {LastName}".Trim();
        public DateTime? DateOfBirth { get; set; }
        public string Room { get; set; }
        public string MedicareNumber { get; set; }
        public byte[] Photo { get; set; }
        public byte[] PhotoSync => Photo;
        public string PhotoBase64 { get; set; }

        /// <summary>
        /// Find gives null for an id that no row has in this stub, unlike Castle ActiveRecord,
        /// whose Find throws when the row is not found. So this property and Doctor and Doctor2
        /// below give null for a missing row, including the default DoctorId1 and DoctorId2 of -1.
        /// </summary>
        [JsonIgnore]
        public Facility Facility => Facility.Find(FacilityId);

        [JsonIgnore]
        public Doctor Doctor => Doctor.Find(DoctorId1);

        [JsonIgnore]
        public Doctor Doctor2 => Doctor.Find(DoctorId2);

        public static Patient[] FindByPharmacyGuid(Guid pharmacyGuid)
        {
            List<int> facilityIds = Facility.FindFacilityByPharmacy(pharmacyGuid).Select(x => x.Id).ToList();
            return FindAll(x => facilityIds.Contains(x.FacilityId));
        }

        public static Patient FindByPatientId(int patientNumber, Guid pharmacyGuid) => FindByPharmacyGuid(pharmacyGuid).FirstOrDefault(x => x.Id == patientNumber);

        public static Patient FindByFredPatientId(long fredPatientId) => FindAll(x => x.FredPatientId == fredPatientId).FirstOrDefault();
    }

    public class Doctor : ActiveRecordBase<Doctor>
    {
        public string id { get; set; }
        public int PharmacyId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Fullname => $"{FirstName} {LastName}".Trim();
        public string PrescriberNumber { get; set; }
        public string Phone { get; set; }

        public static Doctor[] FindByPharmacyGuid(Guid pharmacyGuid)
        {
            Pharmacy pharmacy = Pharmacy.FindByGuid(pharmacyGuid);
            return FindAll(x => pharmacy != null && x.PharmacyId == pharmacy.Id);
        }
    }

    public class Foil : ActiveRecordBase<Foil>
    {
        public string id { get; set; }
        public int PatientId { get; set; }
        public string Label { get; set; }
        public DateTime? StartDate { get; set; }
        public Patient Patient => Patient.Find(PatientId);

        [JsonIgnore]
        public Prescription[] Prescriptions => Prescription.FindAll(x => x.FoilId == Id);

        public static Foil[] FindByPatientId(int patientId) => FindAll(x => x.PatientId == patientId);
    }

    public class Prescription : ActiveRecordBase<Prescription>
    {
        public string id { get; set; }
        public int FoilId { get; set; }
        public int PatientId { get; set; }
        public string DrugCode { get; set; }
        public string DrugName { get; set; }
        public string Directions { get; set; }
        public double Quantity { get; set; }
    }

    public class MedChangeHistory : ActiveRecordBase<MedChangeHistory>
    {
        public string id { get; set; }
        public int PatientID { get; set; }
        public DateTime ChangeDate { get; set; }
        public string DrugName { get; set; }
        public string Change { get; set; }

        public static MedChangeHistory[] Changes(Patient patient) => FindAll(x => x.PatientID == patient.Id);
    }

    public class Drug : ActiveRecordBase<Drug>
    {
        public string Code { get; set; }
        public string GenericCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Direction { get; set; }
        public string Type { get; set; }
        public string Genname { get; set; }

        public static Drug FindByCode2(string code) => FindAll(x => x.Code == code).FirstOrDefault();
    }

    public enum ScriptTrackingStatus
    {
        New,
        Active,
        QuantityChanged,
        Cancelled,
        Ceased
    }

    public class ScriptTracking : ActiveRecordBase<ScriptTracking>
    {
        public int PatientID { get; set; }
        public long ExternalPatientID { get; set; }
        public long ScriptNumber { get; set; }
        public string CalculatedScriptNumber { get; set; }
        public string DrugCode { get; set; }
        public string SubstitutedByDrugCode { get; set; }
        public ScriptTrackingStatus Status { get; set; }
        public ScriptTrackingStatus OldStatus { get; set; }
        public string DispenseStatus { get; set; }
        public DateTime? DateDispensed { get; set; }
        public DateTime? DateModified { get; set; }
        public double Quantity { get; set; }
        public double NewQuantity { get; set; }
        public int MaxDispense { get; set; }
        public int DispenseNum { get; set; }
        public string Dir { get; set; }

        public static ScriptTracking[] FindByPatientScript(int patientId, long scriptNumber) => FindAll(x => x.PatientID == patientId && x.ScriptNumber == scriptNumber);
    }

    // A script already imported into the packing system.
    public class VPB_History : ActiveRecordBase<VPB_History>
    {
        public int PatientId { get; set; }
        public string ScriptNumber { get; set; }
        public string DrugCode { get; set; }
        public DateTime? DispenseDate { get; set; }

        public static bool HasScriptImported(string scriptNumber) => FindAll(x => x.ScriptNumber == scriptNumber).Length > 0;

        public static bool HasScriptImported(string scriptNumber, DateTime? dispenseDate) => FindAll(x => x.ScriptNumber == scriptNumber && x.DispenseDate?.Date == dispenseDate?.Date).Length > 0;
    }

    public class FredNXT_RPTS_Left : ActiveRecordBase<FredNXT_RPTS_Left>
    {
        public int PatientId { get; set; }
        public string DrugCode { get; set; }
        public string GenericCode { get; set; }
        public int RepeatsLeft { get; set; }
        public DateTime? DateDispensed { get; set; }

        public static FredNXT_RPTS_Left FindByDrugCodePatientId(int patientId, string drugCode) => FindAll(x => x.PatientId == patientId && x.DrugCode == drugCode).FirstOrDefault();
    }

    public static class Consts
    {
        public const string BLANK_SUBSTITUTED_DRUG_CODE = "";
    }
}
