using System;

namespace ObvoVo.Models
{
    /// <summary>
    /// Settings written to config-fqm.txt for the Fred quick-dispense monitor.
    /// </summary>
    public class QScriptMonitorModel
    {
        public string FredDataBaseFolder { get; set; }
        public string PathForDORPTS { get; set; }
        public bool EnhancedDORPTS { get; set; }
        public Guid PharmacyGuid { get; set; }
        public string PathToFREDProgram { get; set; }
        public int WaitFREDInSeconds { get; set; }
    }
}
