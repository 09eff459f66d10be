/*
 * Holds a command message taken from the queue: the command, target and table it names, an
 * optional key-value payload, and scheduling fields. Cmd, Target and Table read back in lower
 * case, so callers can compare them against lower-case literals whatever casing the sender used.
 */
using System;
using System.Collections.Generic;

namespace ObvoVo
{
    public class SQSReponse
    {
        /// <summary>
        /// The backing fields keep values exactly as they were set; only the getters lower-case
        /// them.
        /// </summary>
        string _cmd;
        string _target;
        string _table;
        public string Cmd
        {
            get
            {
                // Null or empty passes through unchanged, so a missing value stays
                // distinguishable. For example, a value set as "SyncPatient" reads back as
                // "syncpatient".
                if (String.IsNullOrEmpty(_cmd))
                {
                    return _cmd;
                }
                return _cmd.ToLower();
            }
            set { _cmd = value; }
        }
        public string Target
        {
            get
            {
                if (String.IsNullOrEmpty(_target))
                {
                    return _target;
                }
                return _target.ToLower();
            }
            set { _target = value; }
        }
        public string Table
        {
            get
            {
                if (String.IsNullOrEmpty(_table))
                {
                    return _table;
                }
                return _table.ToLower();
            }
            set { _table = value; }
        }
        public bool IsSuperAdmin { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// A sequence of pairs rather than a dictionary, so duplicate keys can appear. It is null
        /// if never set.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Payload { get; set; }
        /// <summary>
        /// Both repeat flags are false unless they are explicitly set.
        /// </summary>
        public bool IsRepeat { get; set; } = false;
        public bool IsDeleteRepeat { get; set; } = false;
        public int Interval { get; set; }
        public string ScheduleTaskId { get; set; }
    }
}
