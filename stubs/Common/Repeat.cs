// Stand-in for the maker's Common library (see README, "Stand-ins").
using System;

namespace Common
{
    /// <summary>
    /// One script of a patient's drug in the dispensing system, with the repeats it has left.
    /// </summary>
    public class Repeat
    {
        public string DrugCode { get; set; }
        public string GenericCode { get; set; }
        public string DrugName { get; set; }
        public string Barcode { get; set; }
        public long ScriptNumber { get; set; }
        public long OriginalScriptNumber { get; set; }
        public int ScriptCode { get; set; }
        public DateTime DateScripted { get; set; }
        public string ScriptStatus { get; set; }
        public int RepeatsLeft { get; set; }
        public bool IsMedChart { get; set; }
        public bool IsValid { get; set; }
        public bool Skip { get; set; }
        public string RepeatCode { get; set; }
    }
}
