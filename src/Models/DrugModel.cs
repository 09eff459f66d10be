/*
 * Pairs a drug code with a barcode string; holds no logic.
 */
using Common;

namespace ObvoVo.Models
{
    public class DrugModel
    {
        public string DrugCode { get; set; }
        public string Barcode { get; set; }
    }
}
