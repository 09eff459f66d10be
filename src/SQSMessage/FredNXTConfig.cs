/*
 * Typed holder for FredNXT sync options, with no behaviour of its own: URL and keys, sync
 * interval, which record kinds to sync, an optional date range and filters. The nullable dates,
 * including LastCheck, use null for "unset". This matches the null that
 * DataSettingsManager.GetFredNXTLastCheck returns when no timestamp is stored.
 */
using System;
namespace ObvoVo.SQSMessage
{
    public class FredNXTConfig
    {
        public string URL { get; set; }
        public string FredAccessKey { get; set; }
        public string AccessKey { get; set; }
        public string SubscriptionKey { get; set; }
        public int SyncInterval { get; set; }
        public bool IsSyncPatient { get; set; }
        public bool IsSyncDrug { get; set; }
        public bool IsSyncDoctor { get; set; }
        public bool UseFromDate { get; set; }
        public bool UseToDate { get; set; }
        public string SpecificFac { get; set; }
        public string SpecificPat { get; set; }
        public bool EnableUpload { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public bool IsFredApiKey { get; set; }
        public DateTime? LastCheck { get; set; }
    }
}
