/*
 * Doctor record exchanged with a dispensing system: external code, names, contact details, PBS
 * approval number, and the dispensing system the record belongs to.
 */
using Common;

namespace ObvoVo
{
    public class DoctorDTO
    {
        public string ExternalCode { get; set; }
        public string Lastname { get; set; }
        public string Firstname { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Fax { get; set; }
        public string PBSApprovalNumber { get; set; }
        public string Email { get; set; }
        public DispensingSystem DispensingSystem { get; set; }
    }
}
