/*
 * Settings for one sync run: an optional from/to date window, flags choosing patients, doctors and
 * drugs, and an IsAuto flag.
 */
using System;

namespace ObvoVo.Models
{
    public class SyncOptions
    {
        public DateTime? SyncFromDate { get; set; }
        public DateTime? SyncToDate { get; set; }
        public bool IsSyncPatient { get; set; }
        public bool IsSyncDoctor { get; set; }
        public bool IsSyncDrug { get; set; }
        public bool IsAuto { get; set; }
    }
}
