/*
 * Script row with patient, drug and balance. ScriptNumbers is not initialised, so it stays null
 * until set, unlike the list in DWQScript.
 */
using System.Collections.Generic;

namespace ObvoVo.Models
{
    public class ZQScript
    {
        public long ExternalPatientId { get; set; }
        public string DrugCode { get; set; }

        public string DrugName { get; set; }
        public int MonthToExpireDrug { get; set; }
        public double Balance { get; set; }
        public List<long> ScriptNumbers { get; set; }

        public string ScriptId { get; set; }
        public long ScriptNumber { get; set; }
    }
}
