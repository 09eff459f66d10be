/*
 * Display row for monitoring a script: patient, drug, directions, quantities, and counts of total,
 * loading and remaining items. No logic here keeps those counts consistent with each other.
 */
namespace ObvoVo.Models
{
    public class QScriptMonitorInfo
    {
        public string PatientName { get; set; }
        public string DrugName { get; set; }
        public string DrugDirection { get; set; }
        public decimal OriginRx { get; set; }
        public string ScriptType { get; set; }
        public decimal Quantity { get; set; }
        public string Repeats { get; set; }
        public int Total { get; set; }
        public int Loading { get; set; }
        public int Remaining { get; set; }
    }
}
