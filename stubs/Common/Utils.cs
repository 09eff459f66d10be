// Stand-in for the maker's PractiPakPlus library (see README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PractiPakPlus.Tools
{
    /// <summary>
    /// DataRow conversions: a missing column, DBNull or an unparsable value gives the type's empty value.
    /// </summary>
    public static class Utils
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static object Value(DataRow dr, string column)
        {
            return dr == null || !dr.Table.Columns.Contains(column) ? null : dr[column];
        }

        private static decimal Num(DataRow dr, string column)
        {
            var v = Value(dr, column);
            if (v is bool)
                return (bool)v ? 1 : 0;
            decimal d;
            return decimal.TryParse(ToZ(v), NumberStyles.Any, Inv, out d) ? d : 0;
        }

        public static string ToZ(this DataRow dr, string column)
        {
            return ToZ(Value(dr, column));
        }

        /// <summary>Text of a value, trimmed (dispensing systems pad their fields); null and DBNull give "".</summary>
        public static string ToZ(this object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, Inv).Trim();
        }

        public static int ToI(this DataRow dr, string column)
        {
            return (int)Num(dr, column);
        }

        public static long TOL(DataRow dr, string column)
        {
            return (long)Num(dr, column);
        }

        public static double ToD(DataRow dr, string column)
        {
            return (double)Num(dr, column);
        }

        public static DateTime ToDT(DataRow dr, string column)
        {
            var v = Value(dr, column);
            DateTime d;
            if (v is DateTime)
                return (DateTime)v;
            return DateTime.TryParse(ToZ(v), Inv, DateTimeStyles.None, out d) || DateTime.TryParse(ToZ(v), out d) ? d : DateTime.MinValue;
        }

        public static bool ToBool(DataRow dr, string column)
        {
            var v = Value(dr, column);
            if (v is bool)
                return (bool)v;
            var s = ToZ(v).ToLowerInvariant();
            return s == "true" || s == "t" || s == "y" || s == "yes" || Num(dr, column) != 0;
        }

        /// <summary>A pack time-slot heading as "HH:mm" (from a DateTime, "0800", "8:00"); other text is kept as is.</summary>
        public static string ToTimeslot(DataRow dr, string column)
        {
            var v = Value(dr, column);
            if (v is DateTime)
                return ((DateTime)v).ToString("HH:mm", Inv);
            var s = ToZ(v);
            DateTime t;
            if (Regex.IsMatch(s, @"^\d{3,4}$"))
                s = s.PadLeft(4, '0').Insert(2, ":");
            return DateTime.TryParse(s, Inv, DateTimeStyles.NoCurrentDateDefault, out t) ? t.ToString("HH:mm", Inv) : s;
        }

        /// <summary>Directions without a RACF id ("RACFID: 1234", "[RACF ID 1234]"), control characters and extra spaces.</summary>
        public static string RemoveRACFIDAndNoises(string directions)
        {
            var s = Regex.Replace(directions ?? string.Empty, @"\[?\bRACF\s*ID\b\s*[:#=\-]?\s*\w*\]?", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"[\x00-\x1F\x7F]+", " ");
            return Regex.Replace(s, @"\s{2,}", " ").Trim();
        }

        public static string Left(this string value, int length)
        {
            return value == null ? string.Empty : value.Length <= length ? value : value.Substring(0, length);
        }

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            return source.Where(x => seen.Add(keySelector(x)));
        }
    }
}
