/*
 * One script row with patient, drug and months-to-expiry fields. ScriptNumber is an int while
 * PatientNumber is a long.
 */
namespace ObvoVo.Models
{
    public class FredDispensePlusQScript
    {
        public int ScriptNumber { get; set; }
        public string PatientFirstName { get; set; }
        public string PatientLastName { get; set; }
        public string DrugDescription { get; set; }
        public long PatientNumber { get; set; }
        public int MonthToExpireDrug { get; set; }
    }
}
