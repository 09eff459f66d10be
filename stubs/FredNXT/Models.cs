// Stand-in for the maker's dispenseFredNXTService library (see README, "Stand-ins"): the FredNXT API data.
using System;

namespace dispenseFredNXTService.Models
{
    public class FredNXTFacility
    {
        public long Id { get; set; }
        public string AltPostCode { get; set; }
        public string AltState { get; set; }
        public string AltStreetAddress { get; set; }
        public string AltSuburb { get; set; }
        public string Email { get; set; }
        public string FacilityType { get; set; }
        public string FastCode { get; set; }
        public string Fax { get; set; }
        public string HospitalProviderNumber { get; set; }
        public string Mobile { get; set; }
        public DateTime? ModifiedDateTime { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Postcode { get; set; }
        public long RACFId { get; set; }
        public string State { get; set; }
        public string StoreNumber { get; set; }
        public string StreetAddress { get; set; }
        public string Suburb { get; set; }
    }

    public class FredNXTPatient
    {
        public long Id { get; set; }
        public string AccountNumber { get; set; }
        public string BedNumber { get; set; }
        public string Category { get; set; }
        public DateTime? ConcessionExpiryDate { get; set; }
        public string ConcessionNumber { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Email { get; set; }
        public long FacililityId { get; set; }
        public string FacilityName { get; set; }
        public string FacilityNumber { get; set; }
        public string FacilityType { get; set; }
        public long FamilyId { get; set; }
        public string FirstName { get; set; }
        public string Gender { get; set; }
        public bool GenericOnly { get; set; }
        public bool IsAboriginal { get; set; }
        public bool IsCTG { get; set; }
        public bool IsHospitalorFacilityPatient { get; set; }
        public bool IsTorresStraitIslander { get; set; }
        public string LastName { get; set; }
        public DateTime? MedChartEndDate { get; set; }
        public DateTime? MedicareExpiryDate { get; set; }
        public string MedicareFirstName { get; set; }
        public string MedicareLastName { get; set; }
        public string MedicareNumber { get; set; }
        public string Mobile { get; set; }
        public DateTime? ModifiedDateTime { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public string Postcode { get; set; }
        public long PreferredPrescriberId { get; set; }
        public string PreferredPrescriberName { get; set; }
        public string PreviousSafetyNetNumber { get; set; }
        public string RepatNumber { get; set; }
        public string RepatType { get; set; }
        public bool RepeatsHeldAtPharmacy { get; set; }
        public string RoomNumber { get; set; }
        public string SafetyNetNumber { get; set; }
        public string State { get; set; }
        public string Status { get; set; }
        public string StoreNumber { get; set; }
        public string StreetAddress { get; set; }
        public string Suburb { get; set; }
        public string Title { get; set; }
        public string URNumber { get; set; }
        public string WardNumber { get; set; }

        public string PatientFullName
        {
            get { return FirstName + " " + LastName; }
        }
    }

    public class FredNXTPrescriber
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string FastCode { get; set; }
        public string Fax { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }
        public DateTime? ModifiedDateTime { get; set; }
        public string Phone { get; set; }
        public string Postcode { get; set; }
        public string PrescriberNumber { get; set; }
        public string PrescriberType { get; set; }
        public string State { get; set; }
        public string Status { get; set; }
        public string StoreNumber { get; set; }
        public string StreetAddress { get; set; }
    }

    public class FredNXTDispenseScript
    {
        public long Id { get; set; }
        public string AlternateDescription { get; set; }
        public string ApprovalNumber { get; set; }
        public string AuthorityNumber { get; set; }
        public string Barcode { get; set; }
        public string Classification { get; set; }
        public string ConcessionNumber { get; set; }
        public double CoPaymentDiscount { get; set; }
        public double Cost { get; set; }
        public double CtgCoPaymentRelief { get; set; }
        public string Description { get; set; }
        public string DirectionsFull { get; set; }
        public string DispenseClaimCategory { get; set; }
        public DateTime? DispenseDate { get; set; }
        public string DrugCode { get; set; }
        public string DrugSchedule { get; set; }
        public long ErxScriptId { get; set; }
        public double EScriptIncentive { get; set; }
        public string FastRepeatCode { get; set; }
        public string GenericIngredient { get; set; }
        public double GovernmentEstimatedRebate { get; set; }
        public bool IsAuthorityScript { get; set; }
        public bool IsDeferred { get; set; }
        public bool IsGenericSubstitutionUsed { get; set; }
        public bool IsHospitalOrFacilityPatient { get; set; }
        public bool IsImmediateSupply { get; set; }
        public bool IsMedicareNumberValid { get; set; }
        public bool IsOwing { get; set; }
        public bool IsPBS { get; set; }
        public bool IsPreviouslyDeferred { get; set; }
        public bool IsReg24Dispensing { get; set; }
        public bool IsS8Report { get; set; }
        public long ItemId { get; set; }
        public string ManufacturerCode { get; set; }
        public double MaxDispenseQuantity { get; set; }
        public string MedicareNumber { get; set; }
        public DateTime? ModifiedDateTime { get; set; }
        public string NhsDispensedCode { get; set; }
        public long OperatorId { get; set; }
        public string OperatorName { get; set; }
        public string OriginalPharmacyNumber { get; set; }
        public string OriginalScriptNumber { get; set; }
        public double PackSize { get; set; }
        public string PatientCategory { get; set; }
        public DateTime? PatientDateOfBirth { get; set; }
        public string PatientGender { get; set; }
        public long PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientPostalState { get; set; }
        public string PatientPostcode { get; set; }
        public double PatientPrice { get; set; }
        public string PatientStreetAddress { get; set; }
        public string PatientSuburb { get; set; }
        public string PatientTitle { get; set; }
        public string PBSCode { get; set; }
        public double PremiumFreeIncentive { get; set; }
        public DateTime? PrescribedDate { get; set; }
        public long PrescriberId { get; set; }
        public string PrescriberName { get; set; }
        public string PrescriberNumber { get; set; }
        public string PrescriberPhone { get; set; }
        public string PrescriberPostalState { get; set; }
        public string PrescriberPostcode { get; set; }
        public string PrescriberStreetAddress { get; set; }
        public string PrescriberSuburb { get; set; }
        public string PrescriberType { get; set; }
        public double PrfSafetyNetContribution { get; set; }
        public double PrivateTax { get; set; }
        public double Quantity { get; set; }
        public string RepatNumber { get; set; }
        public int RepeatNumber { get; set; }
        public int Repeats { get; set; }
        public int RepeatsLeft { get; set; }
        public string ScriptClass { get; set; }
        public long ScriptId { get; set; }
        public long ScriptNumber { get; set; }
        public string ScriptStatus { get; set; }
        public string ScriptType { get; set; }
        public string ScriptTypeHotKey { get; set; }
        public string StoreNumber { get; set; }
        public string ERXRepeatSCID { get; set; }
        public string ERXScriptSCID { get; set; }
    }
}
