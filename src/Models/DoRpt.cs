/*
 * Row shape of the DORPTS table: patient number and repeat code.
 */
namespace ObvoVo.Models
{
    public class DoRpt
    {
        public int DPATNO { get; set; }
        public string DRPTNO { get; set; }
    }
}
