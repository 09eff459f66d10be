// Stand-in for the maker's PractiPakPlus library (see README, "Stand-ins").
namespace PractiPakPlus.Models
{
    /// <summary>FredPak patient details (pack time-slot headings, notes, allergy).</summary>
    public class FredPatDet
    {
        public int FredPatientId { get; set; }
        public string Active { get; set; }
        public string Heading1 { get; set; }
        public string Heading2 { get; set; }
        public string Heading3 { get; set; }
        public string Heading4 { get; set; }
        public string Heading5 { get; set; }
        public string Heading6 { get; set; }
        public string Heading7 { get; set; }
        public string Heading8 { get; set; }
        public string Medicare { get; set; }
        public string RoomNo { get; set; }
        public string DoctorName { get; set; }
        public string DoctorPhone { get; set; }
        public string Notes { get; set; }
        public string Allergy { get; set; }
    }
}
