/*
 * Extends FredQScript with a patient id and a list of script numbers.
 */
using System.Collections.Generic;

namespace ObvoVo.Models
{
    public class DWQScript : FredQScript
    {
        public DWQScript()
        {
            // Starts with an empty list, so script numbers can be added without a null check.
            ScriptNumbers = new List<long>();
        }
        public List<long> ScriptNumbers { get; set; }
        public string PatientId { get; set; }
    }
}
