/*
 * Holds a facility's name and its dispense code, nothing more.
 */
using Common;

namespace ObvoVo.Models
{
    public class FacilityDTO
    {
        public string Name { get; set; }
        public string DispenseCode { get; set; }
    }
}
