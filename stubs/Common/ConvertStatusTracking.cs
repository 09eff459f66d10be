// Stand-in for the maker's Common library (see README, "Stand-ins").
namespace Common.Helper
{
    /// <summary>Script statuses kept in ScriptTracking.DispenseStatus.</summary>
    public static class DispenseSystemStatus
    {
        public const string Cancelled = "Cancelled";
        public const string ScriptDeferred = "Deferred";
        public const string ScriptOwing = "Owing";
    }

    public static class ConvertStatusTracking
    {
        /// <summary>Maps a FredNXT script status text to a DispenseSystemStatus value; other texts pass through.</summary>
        public static string GetStatus(object scriptStatus)
        {
            var text = System.Convert.ToString(scriptStatus) ?? string.Empty;
            switch (text.Trim().ToLowerInvariant())
            {
                case "cancelled":
                case "canceled":
                case "deleted":
                    return DispenseSystemStatus.Cancelled;
                case "deferred":
                    return DispenseSystemStatus.ScriptDeferred;
                case "owing":
                    return DispenseSystemStatus.ScriptOwing;
                default:
                    return text;
            }
        }
    }
}
